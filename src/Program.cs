/*
 * Entry point: it hands Service1 to the service control manager, which then calls OnStart and
 * OnStop.
 */
namespace Daldeno.Integrate
{
    using System.ServiceProcess;

    internal static class Program
    {
        private static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new Service1() };
            ServiceBase.Run(ServicesToRun);

        }
    }
}
