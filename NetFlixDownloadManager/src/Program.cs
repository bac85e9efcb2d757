using System.Configuration.Install;
using System.ServiceProcess;

namespace vmcNetFlix
{
    static class Program
    {
        private static DownloadManager downloadManager;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            downloadManager = new DownloadManager();
            ServiceBase[] ServicesToRun = new ServiceBase[] { downloadManager };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
