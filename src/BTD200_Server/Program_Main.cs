/*
 * Runs BTD200 as a console program when the process is interactive and otherwise hands it to the
 * Windows service control manager; both paths pass the command-line arguments to its constructor.
 */
using System;
using System.ServiceProcess;

namespace UICS_Server_Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            if (Environment.UserInteractive)
            {
                BTD200 service1 = new BTD200(args);
                service1.StartWaitConsoleStop(args);
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new BTD200(args)
                };
                // Blocks until the service stops.
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
