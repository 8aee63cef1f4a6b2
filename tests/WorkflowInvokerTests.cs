/*
 * Tests the OperationWorkflowInvoker attribute of WelvaLix.Lib on Calc, whose method bodies give
 * only null or zero, so the expected quotients, remainders and doubled numbers must come from
 * workflow XAML. Each test runs from the tests' folder so that relative XamlPath values resolve,
 * and it borrows the hosting helpers of ConsoleServiceTests. Open sets a xamlPath appSetting in a
 * fresh AppDomain, where it takes the place of the attributes' XamlPath, and opening must fail on
 * a missing file or on a XAML whose arguments don't match the operation.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using WelvaLix.Lib;
using WelvaLix.Test;
using Xunit;

namespace Tests
{
    [ServiceContract]
    public interface ICalc
    {
        [OperationContract]
        string Divide(int dividend, int divisor, out int remainder);

        [OperationContract]
        void Remainder(int dividend, int divisor, out int remainder);

        /// <summary>
        /// With AsyncPattern, WCF joins BeginTwice and EndTwice into one operation named Twice,
        /// which is the key the dispatcher test looks up.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginTwice(int n, AsyncCallback callback, object state);

        int EndTwice(IAsyncResult result);
    }

    // a service of the library's caller, with its workflows in Xaml/ beside this file
    public class Calc : ICalc
    {
        [OperationWorkflowInvoker(XamlPath = "Xaml")]
        public string Divide(int dividend, int divisor, out int remainder)
        {
            remainder = 0;
            return null;
        }

        /// <summary>
        /// Here XamlPath is a file rather than a folder: Remainder runs Divide's workflow and uses
        /// only its remainder out argument, so 23 and 5 must give 3.
        /// </summary>
        [OperationWorkflowInvoker(XamlPath = "Xaml/Tests.ICalc.Divide.xaml")]
        public void Remainder(int dividend, int divisor, out int remainder)
        {
            remainder = 0;
        }

        [OperationWorkflowInvoker(XamlPath = "Xaml")]
        public IAsyncResult BeginTwice(int n, AsyncCallback callback, object state)
        {
            return null;
        }

        /// <summary>
        /// This method has no attribute; the 42 the test expects from EndTwice comes from the
        /// workflow started by the attributed BeginTwice.
        /// </summary>
        public int EndTwice(IAsyncResult result)
        {
            return 0;
        }
    }

    public class WorkflowInvokerTests
    {
        /// <summary>
        /// Three levels above the build output is the tests' own folder, which holds Xaml/.
        /// </summary>
        static readonly string Folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../.."));

        public WorkflowInvokerTests()
        {
            Directory.SetCurrentDirectory(Folder);
        }

        [Fact]
        public void OutParametersComeFromTheWorkflowsOutArguments()
        {
            ConsoleServiceTests.Serve<ICalc>(typeof(Calc), calc =>
            {
                int remainder;
                Assert.Equal("3", calc.Divide(17, 5, out remainder));
                Assert.Equal(2, remainder);
                calc.Remainder(23, 5, out remainder);
                Assert.Equal(3, remainder);
            });
        }

        [Fact]
        public void BeginEndOperationsAnswerTheWorkflowsRetval()
        {
            ConsoleServiceTests.Serve<ICalc>(typeof(Calc), calc => Assert.Equal(42, calc.EndTwice(calc.BeginTwice(21, null, null))));

            // as a dispatcher calls it: the dispatcher's callback reads back its own state
            var host = new ServiceHost(typeof(Calc), ConsoleServiceTests.FreeAddress());
            host.Open();
            // This is the invoker of the same Twice operation, driven directly as the dispatcher
            // would drive it: 5 in must give 10 out, and the state passed to InvokeBegin must come
            // back as AsyncState.
            IOperationInvoker invoker = ((ChannelDispatcher)host.ChannelDispatchers[0]).Endpoints[0].DispatchRuntime.Operations["Twice"].Invoker;
            var state = new object();
            IAsyncResult result = invoker.InvokeBegin(new Calc(), new object[] { 5 }, null, state);
            Assert.Same(state, result.AsyncState);
            object[] outputs;
            Assert.Equal(10, invoker.InvokeEnd(new Calc(), out outputs, result));
            host.Abort();
        }

        [Fact]
        public void TheXamlPathSettingChoosesTheXamlThatOpeningChecks()
        {
            // a folder, in place of the attribute's XamlPath: {contract full name}.{operation}.xaml in it
            string empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Divide is the first operation checked, so the missing file named in the exception is
            // the folder plus Tests.ICalc.Divide.xaml.
            Assert.Equal(Path.Combine(empty, "Tests.ICalc.Divide.xaml"), Assert.Throws<FileNotFoundException>(() => Open(typeof(Calc), empty)).Message);

            // a file: that XAML, whatever the operation, checked against its parameters and return type
            string division = Path.Combine(Folder, "../WorkflowConsoleTester/src/WorkflowConsoleTester/WelvaLix.Test.ITest.DivisionOfIntegers.xaml");
            ArgumentException e = Assert.Throws<ArgumentException>(() => Open(typeof(Test), division));
            Assert.Equal("name", e.ParamName);
            Assert.Contains(division, e.Message);
            // The return value is expected as a workflow argument named _retval, and a XAML
            // without one is rejected with that parameter name.
            Assert.Equal("_retval", Assert.Throws<ArgumentException>(() => Open(typeof(Test), Path.Combine(Folder, "Xaml/NoRetval.xaml"))).ParamName);
        }

        // opens a host of the service in a domain whose .exe.config sets xamlPath; in a domain other than the first,
        // Mono's System.Web hides that file once HostingEnvironment is touched, so each case fails at the first operation
        static void Open(Type service, string xamlPath)
        {
            string config = Path.GetTempFileName();
            File.WriteAllText(config, string.Format("<configuration><appSettings><add key=\"xamlPath\" value=\"{0}\" /></appSettings></configuration>", xamlPath));
            AppDomain domain = AppDomain.CreateDomain(xamlPath, null, new AppDomainSetup() { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            // The lambda below captures nothing, because a captured local would put the delegate
            // on a closure object that can't cross into the other domain; the service type travels
            // as domain data instead.
            domain.SetData("service", service);
            try
            {
                domain.DoCallBack(() => new ServiceHost((Type)AppDomain.CurrentDomain.GetData("service"), ConsoleServiceTests.FreeAddress()).Open());
            }
            finally
            {
                // Unloading in finally drops the domain and its host even when Open throws, as
                // every case here expects.
                AppDomain.Unload(domain);
            }
        }
    }
}
