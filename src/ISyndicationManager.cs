/*
 * Runs the syndication behind the service: Start and Stop bracket watching, and the four folder
 * calls match ISyndicationServiceProvider's signatures.
 */
using System;
using System.Collections.Generic;

using JalraNo.Feedsource.Model;

namespace JalraNo.Feedsource.Provider
{
    public interface ISyndicationManager
    {
        bool Stopped { get; }

        void Start();

        void Stop();

        List<SyndicatedFolderWrapper> GetFolders(bool populateFolderItems);

        SyndicatedFolderWrapper GetFolder(Guid id);

        void UpdateFolder(SyndicatedFolderWrapper folder);

        void RemoveFolder(Guid id);
    }
}
