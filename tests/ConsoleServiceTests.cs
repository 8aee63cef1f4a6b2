/*
 * Hosts the Test service over BasicHttpBinding at a free loopback port and calls it through a
 * client channel; FreeAddress and Serve are also used by the workflow invoker tests. Each test
 * class changes the process-wide current directory in its constructor, so the assembly runs its
 * tests one at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using WelvaLix.Test;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ConsoleServiceTests
    {
        public ConsoleServiceTests()
        {
            // as the program starts: from its bin/Debug, two levels below the folder of its workflows
            Directory.SetCurrentDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../WorkflowConsoleTester/src/WorkflowConsoleTester/bin/Debug"));
        }

        [Fact]
        public void SayHelloGreetsTheName()
        {
            Serve<ITest>(typeof(Test), test => Assert.Equal("Hello, Ann", test.SayHello("Ann")));
        }

        [Fact]
        public void DivisionOfIntegersAnswersTheQuotientAndFaultsOnZero()
        {
            Serve<ITest>(typeof(Test), test =>
            {
                Assert.Equal("3", test.DivisionOfIntegers(17, 5));
                // Assert.Throws checks the exact type, so a zero divisor must reach the client as
                // a plain FaultException rather than a typed FaultException<T>.
                Assert.Throws<FaultException>(() => test.DivisionOfIntegers(1, 0));
            });
        }

        internal static Uri FreeAddress()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so the
            // service host can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = new Uri(string.Format("http://localhost:{0}/Service.svc", ((IPEndPoint)listener.LocalEndpoint).Port));
            listener.Stop();
            return address;
        }

        internal static void Serve<TContract>(Type service, Action<TContract> calls)
        {
            Uri address = FreeAddress();
            var host = new ServiceHost(service, address);
            host.Open();
            try
            {
                calls(ChannelFactory<TContract>.CreateChannel(new BasicHttpBinding(), new EndpointAddress(address)));
            }
            finally
            {
                // Aborting in finally releases the port even when an assertion inside calls
                // throws.
                host.Abort();
            }
        }
    }
}
