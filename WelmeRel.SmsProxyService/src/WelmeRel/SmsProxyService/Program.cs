using System.ServiceProcess;

namespace WelmeRel.SmsProxyService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[] 
                { 
                    new SmsProxyService() 
                };

            // Blocks until the service control manager stops every service in the array; only the
            // single SmsProxyService instance is hosted here.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
