#pragma warning disable 1591

[System.ServiceModel.ServiceContractAttribute(ProtectionLevel=System.Net.Security.ProtectionLevel.EncryptAndSign, ConfigurationName="IDownloadManager", CallbackContract=typeof(IDownloadManagerCallback), SessionMode=System.ServiceModel.SessionMode.Required)]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
public interface IDownloadManager {
    
    [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IDownloadManager/Download")]
    void Download(string user, System.Uri source, string destination, string userAgent, int experienceId, int itemId);

    [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IDownloadManager/CancelDownload")]
    void CancelDownload(string user, int itemId);

    [System.ServiceModel.OperationContractAttribute(IsOneWay=false, Action="http://tempuri.org/IDownloadManager/ActiveDownloadList")]
    System.Collections.Generic.List<int> ActiveDownloadList(string user);
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
public interface IDownloadManagerCallback
{
    [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IDownloadManager/UpdateDownloadedFraction")]
    void UpdateDownloadedFraction(int experienceId, int itemId, int status, float newFraction);
}
#pragma warning restore 1591
