using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.ServiceModel;
using System.ServiceProcess;

namespace vmcNetFlix
{
    /// <summary>
    /// The download service: hosts the IDownloadManager endpoint the add-in talks to and the local
    /// streaming proxy, and runs a MovieFileDownloader for each download a user asks for.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class DownloadManager : ServiceBase, IDownloadManager
    {
        public const string DownloadManagerServiceName = "VMC NetFlix Download Manager";
        public const string DownloadManagerAddress = "net.pipe://localhost/NetFlixDownloadManager";

        private ServiceHost host;
        private NetFlixWebServer webServer;
        private readonly Dictionary<string, Dictionary<int, MovieFileDownloader>> downloads = new Dictionary<string, Dictionary<int, MovieFileDownloader>>();

        public DownloadManager()
        {
            ServiceName = DownloadManagerServiceName;
        }

        protected override void OnStart(string[] args)
        {
            webServer = new NetFlixWebServer(Convert.ToInt32(ConfigurationManager.AppSettings["StreamingPort"]));
            webServer.Start();

            // The same binding as the add-in's DownloadProxy.
            NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
            binding.CloseTimeout = new TimeSpan(0, 1, 0);
            binding.OpenTimeout = new TimeSpan(0, 1, 0);
            binding.ReceiveTimeout = new TimeSpan(0, 10, 0);
            binding.SendTimeout = new TimeSpan(0, 1, 0);
            binding.MaxBufferSize = 65536;
            binding.MaxReceivedMessageSize = 65536;

            host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(IDownloadManager), binding, DownloadManagerAddress);
            try
            {
                host.Open();
            }
            catch (Exception e)
            {
                // Mono has no duplex named-pipe channel: the proxy keeps serving without the endpoint.
                EventLog.WriteEntry("The download endpoint could not be opened: " + e.Message);
            }
        }

        protected override void OnStop()
        {
            if (host != null && host.State == CommunicationState.Opened)
            {
                host.Close();
            }
            webServer.Stop();
            lock (downloads)
            {
                foreach (Dictionary<int, MovieFileDownloader> userDownloads in downloads.Values)
                {
                    foreach (MovieFileDownloader downloader in userDownloads.Values)
                    {
                        downloader.CancelDownload(false);
                    }
                }
            }
        }

        public void Download(string user, Uri source, string destination, string userAgent, int experienceId, int itemId)
        {
            Download(OperationContext.Current.GetCallbackChannel<IDownloadManagerCallback>(),
                new DownloadItem(user, source, destination, null, userAgent, experienceId, itemId));
        }

        /// <summary>
        /// Starts the download and reports it to callback: progress as a fraction below 1 with
        /// status 0, then the end as fraction 1 with status 0 (complete), 1 (cancelled) or 2 (failed).
        /// </summary>
        public void Download(IDownloadManagerCallback callback, DownloadItem item)
        {
            lock (downloads)
            {
                Dictionary<int, MovieFileDownloader> userDownloads;
                if (!downloads.TryGetValue(item.User, out userDownloads))
                {
                    userDownloads = new Dictionary<int, MovieFileDownloader>();
                    downloads.Add(item.User, userDownloads);
                }

                // The add-in takes a fraction of exactly 1 as the end, so progress stays below it.
                userDownloads[item.ItemId] = new MovieFileDownloader(item,
                    delegate(object sender, ProgressChangedEventArgs e)
                    {
                        CallbackData data = (CallbackData)e.UserState;
                        callback.UpdateDownloadedFraction(data.ExperienceId, data.ItemId, data.Status, Math.Min(e.ProgressPercentage, 99) / 100f);
                    },
                    delegate(object sender, RunWorkerCompletedEventArgs e)
                    {
                        lock (downloads)
                        {
                            downloads[item.User].Remove(item.ItemId);
                        }
                        int status = e.Cancelled ? 1 : (e.Error == null && (bool)e.Result) ? 0 : 2;
                        callback.UpdateDownloadedFraction(item.ExperienceId, item.ItemId, status, 1f);
                    });
            }
        }

        public void CancelDownload(string user, int itemId)
        {
            lock (downloads)
            {
                Dictionary<int, MovieFileDownloader> userDownloads;
                MovieFileDownloader downloader;
                if (downloads.TryGetValue(user, out userDownloads) && userDownloads.TryGetValue(itemId, out downloader))
                {
                    downloader.CancelDownload(false);
                }
            }
        }

        public List<int> ActiveDownloadList(string user)
        {
            lock (downloads)
            {
                Dictionary<int, MovieFileDownloader> userDownloads;
                return downloads.TryGetValue(user, out userDownloads) ? new List<int>(userDownloads.Keys) : new List<int>();
            }
        }
    }
}
