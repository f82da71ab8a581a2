/*
 * Entry point: when run interactively it prints the config file path and calls StartService on a
 * Service1 instance from the console; otherwise it hands Service1 to the Windows service control
 * manager.
 */
using System;
using System.ServiceProcess;

namespace NetService
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (Environment.UserInteractive)
            {
                Console.WriteLine("Config file path: " + AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                Console.WriteLine("Starting service in console mode...");
                var serviceInstance = new Service1();
                serviceInstance.StartService(args);
        
            }
            else
            {
                ServiceBase.Run(new ServiceBase[] { new Service1() });
            }
        }
    }
}
