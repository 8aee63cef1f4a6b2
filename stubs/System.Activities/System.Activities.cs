// Stand-in for the workflow runtime of the .NET Framework 4.0 Beta (System.Activities), which neither Mono nor NuGet serves.
// Only what WelvaLix.Lib calls: a workflow XAML of x:Members arguments and Assign activities, whose C# expressions
// are compiled by Mono's own compiler (Mono.CSharp's Evaluator).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Mono.CSharp;

namespace System.Activities
{
    public enum ArgumentDirection
    {
        In,
        Out,
        InOut
    }

    public class RuntimeArgument
    {
        public string Name { get; set; }

        public Type Type { get; set; }

        public ArgumentDirection Direction { get; set; }
    }

    public class WorkflowElement
    {
        internal List<RuntimeArgument> Arguments = new List<RuntimeArgument>();

        internal Action<object[]> Body;

        public IList<RuntimeArgument> GetArguments()
        {
            return Arguments;
        }

        internal IDictionary<string, object> Run(IDictionary<string, object> inputs)
        {
            object[] values = Arguments.Select(a => inputs.ContainsKey(a.Name) ? inputs[a.Name] : a.Type.IsValueType ? Activator.CreateInstance(a.Type) : null).ToArray();
            Body(values);
            return Arguments.Select((a, i) => new { a, i }).Where(e => e.a.Direction != ArgumentDirection.In).ToDictionary(e => e.a.Name, e => values[e.i]);
        }
    }

    public static class WorkflowXamlServices
    {
        static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        static readonly Evaluator Compiler = new Evaluator(new CompilerContext(new CompilerSettings(), new ConsoleReportPrinter()));

        // the assemblies that the Evaluator references by itself, then those that the arguments' types added
        static readonly HashSet<string> Referenced = new HashSet<string>() { "mscorlib", "System", "System.Xml", "System.Core", "Microsoft.CSharp" };

        /// <summary>
        /// Only x:Members properties and Assign elements are read, each Assign in document order;
        /// any other activity is ignored, whereas the framework's loader builds the whole activity
        /// tree.
        /// </summary>
        public static WorkflowElement Load(Stream stream)
        {
            XElement root = XElement.Load(stream);
            var workflow = new WorkflowElement();
            foreach (XElement property in root.Elements(Xaml + "Members").Elements(Xaml + "Property"))
            {
                Match m = Regex.Match((string)property.Attribute("Type"), @"^(In|Out|InOut)Argument\((\w+):(\w+)\)$");
                string ns = property.GetNamespaceOfPrefix(m.Groups[2].Value).NamespaceName;
                Match clr = Regex.Match(ns, "^clr-namespace:([^;]+)(;assembly=(.+))?$");
                string type = ns == Xaml.NamespaceName ? "System." + m.Groups[3].Value : clr.Groups[1].Value + "." + m.Groups[3].Value + (clr.Groups[3].Success ? ", " + clr.Groups[3].Value : "");
                workflow.Arguments.Add(new RuntimeArgument()
                {
                    Name = (string)property.Attribute("Name"),
                    Type = Type.GetType(type, true),
                    Direction = (ArgumentDirection)Enum.Parse(typeof(ArgumentDirection), m.Groups[1].Value)
                });
            }

            // one lambda over the arguments' values: each argument is a local of its own type, each Assign a statement
            var code = new StringBuilder("new System.Action<object[]>(a => { ");
            for (int i = 0; i < workflow.Arguments.Count; i++)
                code.AppendFormat("{0} {1} = ({0})a[{2}]; ", TypeName(workflow.Arguments[i].Type), workflow.Arguments[i].Name, i);
            foreach (XElement assign in root.Descendants().Where(e => e.Name.LocalName == "Assign"))
            {
                string to = Expression(assign, "To");
                code.AppendFormat("{0} = ({1})({2}); ", to, TypeName(workflow.Arguments.First(a => a.Name == to).Type), Expression(assign, "Value"));
            }
            for (int i = 0; i < workflow.Arguments.Count; i++)
                code.AppendFormat("a[{0}] = {1}; ", i, workflow.Arguments[i].Name);
            lock (Compiler)
            {
                foreach (Assembly assembly in workflow.Arguments.Select(a => a.Type.Assembly).Where(a => Referenced.Add(a.GetName().Name)))
                    Compiler.ReferenceAssembly(assembly);
                workflow.Body = (Action<object[]>)Compiler.Evaluate(code.Append("})").ToString());
            }
            return workflow;
        }

        static string Expression(XElement activity, string name)
        {
            string value = ((string)activity.Attribute(name)).Trim();
            return value.Substring(1, value.Length - 2);
        }

        static string TypeName(Type type)
        {
            return "global::" + type.FullName.Replace('+', '.');
        }
    }

    public class WorkflowInvoker
    {
        readonly WorkflowElement workflow;

        public WorkflowInvoker(WorkflowElement workflow)
        {
            this.workflow = workflow;
        }

        public static IDictionary<string, object> Invoke(WorkflowElement workflow, IDictionary<string, object> inputs, TimeSpan timeout)
        {
            return Result(Task.Run(() => workflow.Run(inputs)), timeout);
        }

        public IAsyncResult BeginInvoke(IDictionary<string, object> inputs, TimeSpan timeout, AsyncCallback callback, object state)
        {
            var task = Task.Factory.StartNew(s => Invoke(workflow, inputs, timeout), state);
            if (callback != null)
                task.ContinueWith(t => callback(t));
            return task;
        }

        public IDictionary<string, object> EndInvoke(IAsyncResult result)
        {
            return Result((Task<IDictionary<string, object>>)result, Timeout.InfiniteTimeSpan);
        }

        static IDictionary<string, object> Result(Task<IDictionary<string, object>> task, TimeSpan timeout)
        {
            try
            {
                if (!task.Wait(timeout))
                    throw new TimeoutException();
            }
            catch (AggregateException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return task.Result;
        }
    }
}

namespace System.Activities.Design
{
    /// <summary>
    /// This class is empty here; the framework's designer has members for loading and showing a
    /// workflow.
    /// </summary>
    public class WorkflowDesigner
    {
    }
}
