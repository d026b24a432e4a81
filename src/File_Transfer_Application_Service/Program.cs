using System.ServiceProcess;

namespace File_Transfer_Application_WS
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            // Hands control to the Service Control Manager, which hosts Service1 until it is
            // stopped.
            ServiceBase.Run(new ServiceBase[] { new Service1() });
        }
    }
}
