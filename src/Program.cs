using System;
using System.ServiceProcess;

namespace LW_Server
{
	/// <summary>
	/// The Lightning Warning Server main class
	/// </summary>
	internal static class Program
    {
        /// <summary>
        /// The main entry point for the multi-threaded application.
        /// </summary>
        private static void Main(string[] args)
        {
			if (Environment.UserInteractive)
			{
				BTD200 Service = new BTD200(args);
				Service.StartWaitConsoleStop(args);
				return;
			}


			// Single thread, use MSDN sample to allow that, using the following method :
			// https://msdn.microsoft.com/en-us/library/aa984416(v=vs.71).aspx
			ServiceBase.Run(new ServiceBase[] { new BTD200(args) });


        }
    }
}
