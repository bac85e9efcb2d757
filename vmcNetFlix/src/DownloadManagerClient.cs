#pragma warning disable 1591

/// <summary>
/// The WCF client of the download service, with the add-in's DownloadProxy as its callback.
/// </summary>
public class DownloadManagerClient : System.ServiceModel.DuplexClientBase<IDownloadManager>, IDownloadManager
{
    public DownloadManagerClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
        : base(callbackInstance, binding, remoteAddress)
    {
    }

    public void Download(string user, System.Uri source, string destination, string userAgent, int experienceId, int itemId)
    {
        base.Channel.Download(user, source, destination, userAgent, experienceId, itemId);
    }

    public void CancelDownload(string user, int itemId)
    {
        base.Channel.CancelDownload(user, itemId);
    }

    public System.Collections.Generic.List<int> ActiveDownloadList(string user)
    {
        return base.Channel.ActiveDownloadList(user);
    }
}
#pragma warning restore 1591
