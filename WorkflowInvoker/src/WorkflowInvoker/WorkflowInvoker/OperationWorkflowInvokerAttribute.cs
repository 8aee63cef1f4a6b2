/*
 * Marks a contract method so that, when dispatch behaviors are applied, a workflow loaded from a
 * XAML file replaces the operation's implementation. The file location comes from the "xamlPath"
 * app setting or the XamlPath property. It is resolved through the virtual path provider when
 * web-hosted and through the file system otherwise. The root activity's arguments are checked
 * against the method's inputs, out parameters and return value before the dispatcher's invoker is
 * swapped for an OperationInterceptorInvoker.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Activities;
using System.Configuration;
using System.Web.Hosting;

namespace WelvaLix.Lib
{
    [AttributeUsage(AttributeTargets.Method)]
    public class OperationWorkflowInvokerAttribute : Attribute, IOperationBehavior
    {
        public string XamlPath { get; set; }

        public int TimeoutInSec { get; set; }

        public OperationWorkflowInvokerAttribute()
        {
            // Loads the assembly holding WorkflowDesigner from its file location each time the
            // attribute is constructed.
            var designerAssembly = typeof(System.Activities.Design.WorkflowDesigner).Assembly;
            Assembly.LoadFrom(designerAssembly.Location);
        }

        public void ApplyDispatchBehavior(OperationDescription description, DispatchOperation dispatch)
        {
            WorkflowElement rootActivity = null;
            // The invoker is already wrapped, so applying the behavior again leaves the existing
            // workflow invoker in place.
            if (dispatch.Invoker is OperationInterceptorInvoker)
                return;

            // A non-empty app setting overrides the attribute's XamlPath for every operation.
            string xamlPath = ConfigurationManager.AppSettings["xamlPath"];
            if (string.IsNullOrEmpty(xamlPath))
                xamlPath = XamlPath;

            if (HostingEnvironment.IsHosted)
            {
                // The base directory comes from a non-public property of
                // ServiceHostingEnvironment, read through reflection with a null target.
                string dir = (string)typeof(ServiceHostingEnvironment).GetProperty("XamlFileBaseLocation", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).GetValue(null, null);

                // A path without an extension is a prefix, so "Flows/" on operation Add of
                // Ns.ICalc becomes "Flows/Ns.ICalc.Add.xaml".
                if (!Path.HasExtension(xamlPath))
                    xamlPath = string.Format("{0}{1}.{2}.xaml", xamlPath, description.DeclaringContract.ContractType.FullName, description.Name);

                string file = Path.Combine(dir, xamlPath);

                if (!HostingEnvironment.VirtualPathProvider.FileExists(file))
                    throw new FileNotFoundException(file);

                using (Stream s = HostingEnvironment.VirtualPathProvider.GetFile(file).Open())
                    rootActivity = WorkflowXamlServices.Load(s);
            }
            else
            {
                // Without any path, the file is looked up two directories above the current
                // directory and named after contract and operation.
                if (string.IsNullOrEmpty(xamlPath))
                    xamlPath = Path.Combine("..", "..");

                if (!Path.HasExtension(xamlPath))
                    xamlPath = Path.Combine(Path.GetFullPath(xamlPath), string.Format("{0}.{1}.xaml", description.DeclaringContract.ContractType.FullName, description.Name));

                if (!File.Exists(xamlPath))
                    throw new FileNotFoundException(xamlPath);

                using (MemoryStream mem = new MemoryStream(File.ReadAllBytes(xamlPath)))
                    rootActivity = WorkflowXamlServices.Load(mem);
            }

            if (rootActivity == null || rootActivity.GetArguments() == null)
                throw new InvalidOperationException("The Activity is not root of the workflow");

            // validate method params <-> activity args
            MethodInfo inputMethodInfo = description.SyncMethod != null ? description.SyncMethod : description.BeginMethod;

            // For asynchronous contracts, the Begin method's last two parameters, the callback and
            // state, are excluded by position. Every remaining input needs an In argument with the
            // same name and exact type.
            foreach (var parameter in inputMethodInfo.GetParameters().Where(pi => !pi.IsOut && !pi.IsRetval && (description.SyncMethod != null || pi.Position < inputMethodInfo.GetParameters().Length - 2)))
            {
                if (rootActivity.GetArguments().FirstOrDefault(e => e.Direction == ArgumentDirection.In && e.Type == parameter.ParameterType && e.Name == parameter.Name) == null)
                    throw new ArgumentException(string.Format("Missing input argument in the xaml '{0}'", xamlPath), parameter.Name);
            }

            MethodInfo outputMethodInfo = description.SyncMethod != null ? description.SyncMethod : description.EndMethod;
            foreach (var parameter in outputMethodInfo.GetParameters().Where(pi => pi.IsOut))
            {
                // Out parameters have by-reference types whose full names end in '&', such as
                // "System.String&", so the ampersand is trimmed before comparing with the argument
                // type.
                if (rootActivity.GetArguments().FirstOrDefault(e => e.Direction == ArgumentDirection.Out && e.Type.FullName == parameter.ParameterType.FullName.TrimEnd('&') && e.Name == parameter.Name) == null)
                    throw new ArgumentException(string.Format("Missing output argument in the xaml '{0}'", xamlPath), parameter.Name);
            }

            if (!description.IsOneWay)
            {
                MethodInfo returnMethodInfo = null;
                // The return value must map to an Out argument named "_retval" of exactly the
                // return type, taken from the sync method first and then the End method.
                if (description.SyncMethod != null && description.SyncMethod.ReturnType != typeof(void))
                    returnMethodInfo = description.SyncMethod;
                else if (description.EndMethod != null && description.EndMethod.ReturnType != typeof(void))
                    returnMethodInfo = description.EndMethod;

                if (returnMethodInfo != null && rootActivity.GetArguments().FirstOrDefault(e => e.Direction == ArgumentDirection.Out && e.Type == returnMethodInfo.ReturnType && e.Name == "_retval") == null)
                    throw new ArgumentException(string.Format("Missing output argument in the xaml '{0}'", xamlPath), "_retval");
            }

            // The original invoker is kept as the inner invoker for input allocation and the
            // synchronous flag. A TimeoutInSec of 0, the default, becomes 60 seconds.
            dispatch.Invoker = new OperationInterceptorInvoker()
            {
                OperationDescription = description,
                InnerOperationInvoker = dispatch.Invoker,
                Activity = rootActivity,
                Timeout = TimeSpan.FromSeconds(TimeoutInSec == 0 ? 60 : TimeoutInSec)
            };

        }

        /// <summary>
        /// No binding parameters, client-side changes or validation are added.
        /// </summary>
        public void AddBindingParameters(OperationDescription description, BindingParameterCollection parameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription description, ClientOperation proxy)
        {
        }

        public void Validate(OperationDescription description)
        {
        }
    }
}
