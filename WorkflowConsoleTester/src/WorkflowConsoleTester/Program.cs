/*
 * Hosts the Test service over HTTP at a fixed local base address, prints that address, and keeps
 * the service running until Enter is pressed, then closes it. Errors are printed in red, and a
 * host that failed is aborted rather than closed.
 */
using WelvaLix.Test;
using System;
using System.Linq;
using System.ServiceModel;

namespace WorkflowConsoleTester
{
    class Program
    {
        static void Main(string[] args)
        {
            ServiceHost host = null;
            try
            {
                host = new ServiceHost(typeof(Test), new Uri("http://localhost/Service.svc"));
                host.Open();
                Console.WriteLine("The service is ready at '{0}'", host.BaseAddresses.FirstOrDefault().AbsoluteUri);
                Console.WriteLine("Press <ENTER> to terminate service.");
                Console.WriteLine();
                Console.ReadLine();
                host.Close();
            }
            catch (CommunicationException ce)
            {
                // Calling Close on a faulted host throws, so a faulted host is aborted here; a
                // host that is not faulted is left for the finally block to close.
                if (host != null && host.State == CommunicationState.Faulted)
                    host.Abort();
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(ce.Message);
                Console.ResetColor();
            }
            catch (Exception e)
            {
                if (host != null)
                    host.Abort();
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(e.Message);
                Console.ResetColor();
            }
            finally
            {
                // After Abort or a successful Close the state is Closed, so this closes only a
                // host the earlier steps left open.
                if (host != null && host.State != CommunicationState.Closed)
                    host.Close();
                Console.WriteLine();
            }
        }
    }
}
