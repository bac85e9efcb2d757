using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.IdentityModel.Claims;
using Microsoft.MediaCenter.UI;
using Common.Torteno.Utilities.NetFlixAPI;

namespace vmcNetFlix
{
    /// <summary>
    /// Client end of the named-pipe link to the download service. It also receives the service's
    /// progress callbacks through IDownloadManagerCallback.
    /// </summary>
    class DownloadProxy : IDownloadManagerCallback
    {
        private class CallbackData
        {
            public int ExperienceId;
            public int ItemId;
            public int Status;
            public float NewFraction;

            public CallbackData(int experienceId, int itemId, int status, float newFraction)
            {
                ExperienceId = experienceId;
                ItemId = itemId;
                Status = status;
                NewFraction = newFraction;
            }
        }

        private DownloadManagerClient client;

        public DownloadProxy()
        {
            System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController("VMC NetFlix Download Manager");
            
            // Only a stopped or stopping service is started. WaitForStatus throws a timeout
            // exception if the service is not Running within one minute.
            if (service.Status == System.ServiceProcess.ServiceControllerStatus.Stopped ||
                service.Status == System.ServiceProcess.ServiceControllerStatus.StopPending)
            {
                service.Start();
                service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, new TimeSpan(0, 1, 0));
            }

            // Wraps this object so the service can call UpdateDownloadedFraction back over the
            // same duplex channel.
            InstanceContext context = new InstanceContext(this);
            
            NetNamedPipeBinding netNamedPipeBinding = new NetNamedPipeBinding(System.ServiceModel.NetNamedPipeSecurityMode.Transport);
            netNamedPipeBinding.CloseTimeout = new System.TimeSpan(0, 1, 0);
            netNamedPipeBinding.OpenTimeout = new System.TimeSpan(0, 1, 0);
            netNamedPipeBinding.ReceiveTimeout = new System.TimeSpan(0, 10, 0);
            netNamedPipeBinding.SendTimeout = new System.TimeSpan(0, 1, 0);
            netNamedPipeBinding.TransactionFlow = false;
            netNamedPipeBinding.TransferMode = System.ServiceModel.TransferMode.Buffered;
            netNamedPipeBinding.TransactionProtocol = System.ServiceModel.TransactionProtocol.OleTransactions;
            netNamedPipeBinding.HostNameComparisonMode = System.ServiceModel.HostNameComparisonMode.StrongWildcard;
            netNamedPipeBinding.MaxBufferPoolSize = 524288;
            // In buffered mode WCF requires MaxBufferSize to equal MaxReceivedMessageSize, so
            // messages are capped at 65536 bytes.
            netNamedPipeBinding.MaxBufferSize = 65536;
            netNamedPipeBinding.MaxConnections = 10;
            netNamedPipeBinding.MaxReceivedMessageSize = 65536;

            // The service must present this SPN identity, or the client will not accept the
            // connection.
            Claim spn = Claim.CreateSpnClaim("NetFlixDownloadManager.exe");
            EndpointIdentity spnIdentity = EndpointIdentity.CreateIdentity(spn);

            EndpointAddress address = new System.ServiceModel.EndpointAddress(new System.Uri("net.pipe://localhost/NetFlixDownloadManager"), spnIdentity, (System.ServiceModel.Channels.AddressHeader[])null);

            client = new DownloadManagerClient(context, netNamedPipeBinding, address);
        }

        public void InitiateDownload(ApplicationExperience experience, SearchResult item, System.Uri source, string destination, string userAgent)
        {
            if (client != null)
            {
                // The service is told first. The item joins the active list only if Download
                // returns without throwing.
                client.Download(Application.Current.Username, source, destination, userAgent, experience.Id, (int)item.Id);

                experience.AddToActiveDownloads(item);
            }
        }

        public void CancelDownload(ApplicationExperience experience, SearchResult item)
        {
            if (client != null)
            {
                client.CancelDownload(Application.Current.Username, (int)item.Id);
                // Removes only the first active item with a matching Id.
                foreach (SearchResult resultItem in Application.Current.ActiveDownloads)
                {
                    if (resultItem.Id == item.Id)
                    {
                        experience.RemoveFromActiveDownloads(resultItem);
                        break;
                    }
                }
            }
        }

        public List<int> ActiveDownloadList()
        {
            return client.ActiveDownloadList(Application.Current.Username);
        }

        /// <summary>
        /// Runs on a WCF thread. The four values are packed into one object because DeferredHandler
        /// takes a single argument, and the UI update happens on the application thread.
        /// </summary>
        public void UpdateDownloadedFraction(int experienceId, int itemId, int status, float newFraction)
        {
            CallbackData data = new CallbackData(experienceId, itemId, status, newFraction);

            Microsoft.MediaCenter.UI.Application.DeferredInvoke(new DeferredHandler(this.NotifyDownloadedFractionUpdate), data);
        }

        private void NotifyDownloadedFractionUpdate(object args)
        {
            CallbackData data = (CallbackData)args;
            ApplicationExperience experience = Application.Current.GetExperienceFromId(data.ExperienceId);

            foreach (SearchResult item in Application.Current.ActiveDownloads)
			{
				if (item.Id == data.ItemId)
				{
                    // Progress is written to matching items. The completion event fires only when
                    // the fraction is exactly 1, compared as a float.
                    item.DownloadProgress = data.NewFraction;
					//on download complete, fire completion event.
					if (data.NewFraction == 1)
					{
                        experience.NotifyActiveDownloadComplete(item, data.Status);
						
						break;
					}
				}
			}
        }
    }
}
