using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace JalraNo.Feedsource.Model
{
    /// <summary>
    /// The service contract that clients call; SyndicationServiceProvider implements it, one instance
    /// per session.
    /// </summary>
    [ServiceContract]
    public interface ISyndicationServiceProvider
    {
        [OperationContract]
        List<SyndicatedFolderWrapper> GetFolders(bool populateFolderItems);

        [OperationContract]
        SyndicatedFolderWrapper GetFolder(Guid id);

        [OperationContract]
        void UpdateFolder(SyndicatedFolderWrapper folder);

        [OperationContract]
        void RemoveFolder(Guid id);

        [OperationContract]
        bool IsLicenseValid();

        [OperationContract]
        DateTime GetLicenseExpiry();
    }
}
