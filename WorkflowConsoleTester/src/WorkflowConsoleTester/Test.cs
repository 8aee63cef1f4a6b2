/*
 * Defines the WCF service contract that Program hosts and the Test class implementing it; each
 * operation returns a string and each method carries the OperationWorkflowInvoker attribute.
 */
namespace WelvaLix.Test
{
    using System.ServiceModel;
    using WelvaLix.Lib;

    [ServiceContract]
    public interface ITest
    {
        [OperationContract]
        string SayHello(string name);

        [OperationContract]
        string DivisionOfIntegers(int dividend, int divisor);
    }

    public class Test : ITest
    {
        [OperationWorkflowInvoker()]
        public string SayHello(string name)
        {
            return null;
        }

        [OperationWorkflowInvoker()]
        public string DivisionOfIntegers(int dividend, int divisor)
        {
            return null;
        }
    }
}
