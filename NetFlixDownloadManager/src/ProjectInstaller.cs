using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace vmcNetFlix
{
    /// <summary>
    /// Lets installutil register the download service on Windows.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = DownloadManager.DownloadManagerServiceName, StartType = ServiceStartMode.Automatic });
        }
    }
}
