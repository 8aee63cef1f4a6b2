/*
 * Runs a XAML-loaded workflow in place of a service operation's own method body. Incoming values
 * are keyed by the contract method's input parameter names and passed as In arguments. The
 * workflow's output dictionary is split back into out parameters and a return value taken from the
 * "_retval" entry. The wrapped original invoker still sizes the input array and picks the sync or
 * async path.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.Activities;

namespace WelvaLix.Lib
{
    public class OperationInterceptorInvoker : IOperationInvoker
    {
        public OperationDescription OperationDescription { get; set; }

        public IOperationInvoker InnerOperationInvoker { get; set; }

        public WorkflowElement Activity { get; set; }

        public TimeSpan Timeout { get; set; }

        #region IOperationInvoker implementation

        object[] IOperationInvoker.AllocateInputs()
        {
            return InnerOperationInvoker.AllocateInputs();
        }

        object IOperationInvoker.Invoke(object instance, object[] inputs, out object[] outputs)
        {
            MethodInfo mi = OperationDescription.SyncMethod;
            Dictionary<string, object> inArguments = InArguments(mi, inputs);
            IDictionary<string, object> arguments = WorkflowInvoker.Invoke(Activity, inArguments, Timeout);
            return OutArguments(mi, out outputs, arguments);
        }

        IAsyncResult IOperationInvoker.InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            Dictionary<string, object> inArguments = InArguments(OperationDescription.BeginMethod, inputs);
            WorkflowInvoker wfInvoker = new WorkflowInvoker(Activity);
            return wfInvoker.BeginInvoke(inArguments, Timeout, callback, state);
        }

        object IOperationInvoker.InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            var wfInvoker = new WorkflowInvoker(Activity);
            var outArguments = wfInvoker.EndInvoke(result);
            return OutArguments(OperationDescription.EndMethod, out outputs, outArguments);
        }

        bool IOperationInvoker.IsSynchronous
        {
            // Mirrors the wrapped invoker, so the dispatcher calls Invoke for synchronous contract
            // methods and InvokeBegin/InvokeEnd for asynchronous ones.
            get { return InnerOperationInvoker.IsSynchronous; }
        }
        #endregion
        private Dictionary<string, object> InArguments(MethodInfo mi, object[] inputs)
        {
            // Input i is keyed by the i-th non-out parameter name, so inputs must arrive in
            // declaration order. For example, Add(int a, int b) with inputs [1, 2] gives {a: 1, b:
            // 2}.
            string[] inputParameterName = mi.GetParameters().Where(pi => !pi.IsOut && !pi.IsRetval).Select(pi => pi.Name).ToArray();
            Dictionary<string, object> inArguments = new Dictionary<string, object>();
            for (var i = 0; i < inputs.Length; i++)
                inArguments.Add(inputParameterName[i], inputs[i]);
            return inArguments;
        }

        private object OutArguments(MethodInfo mi, out object[] outputs, IDictionary<string, object> outArguments)
        {
            string[] outputParameterName = mi.GetParameters().Where(pi => pi.IsOut).Select(pi => pi.Name).ToArray();
            outputs = new object[outputParameterName.Count()];
            for (int i = 0; i < outputParameterName.Count(); i++)
                outputs[i] = outArguments.FirstOrDefault(e => e.Key == outputParameterName[i]).Value;
            // For example, int Add(int a, out string msg) with outputs {msg: "ok", _retval: 3}
            // yields outputs ["ok"] and returns 3. One-way or void methods, or a missing _retval,
            // return null.
            if (OperationDescription.IsOneWay || mi.ReturnType == typeof(void) || !outArguments.ContainsKey("_retval"))
                return null;
            return outArguments["_retval"];
        }
    }
}
