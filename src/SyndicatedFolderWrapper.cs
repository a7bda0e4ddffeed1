/*
 * Carries a Folder's settings over the service contract as a data contract. The parameterless
 * constructor lets a client fill in only what it needs, as the tests do with Path and a few
 * settings, while the other constructors copy from a saved Folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using JalraNo.Feedsource.Model.Entities;

namespace JalraNo.Feedsource.Model
{
    /// <summary>
    /// A folder as it crosses the wire; Items are copied only when the caller asks for them.
    /// </summary>
    [DataContract]
    public class SyndicatedFolderWrapper
    {
        public SyndicatedFolderWrapper()
        {
        }

        public SyndicatedFolderWrapper(Folder folder)
            : this(folder, false)
        {
        }

        /// <summary>
        /// Copies every setting except LastUpdated, turning FolderId into Id; IsCustom is not set
        /// here, so it stays false.
        /// </summary>
        public SyndicatedFolderWrapper(Folder folder, bool populateFolderItems)
        {
            Id = folder.FolderId;
            Path = folder.Path;
            Enabled = folder.Enabled;
            Filter = folder.Filter;
            FilterExcludeMatches = folder.FilterExcludeMatches;
            IncludeChanged = folder.IncludeChanged;
            IncludeCreated = folder.IncludeCreated;
            IncludeDeleted = folder.IncludeDeleted;
            IncludeRenamed = folder.IncludeRenamed;
            IncludeSubfolders = folder.IncludeSubfolders;
            RecentItems = folder.RecentItems;

            // Without items, Items stays null, and the tests check for that null; ToList gives the
            // copy a list of its own, separate from the folder's.
            if (populateFolderItems)
            {
                Items = folder.Items.ToList();
            }
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public string Filter { get; set; }

        [DataMember]
        public bool FilterExcludeMatches { get; set; }

        [DataMember]
        public bool IncludeChanged { get; set; }

        [DataMember]
        public bool IncludeCreated { get; set; }

        [DataMember]
        public bool IncludeDeleted { get; set; }

        [DataMember]
        public bool IncludeRenamed { get; set; }

        [DataMember]
        public bool IncludeSubfolders { get; set; }

        [DataMember]
        public int RecentItems { get; set; }

        /// <summary>
        /// Set by whoever lists the folders, not by these constructors; the tests expect true for
        /// folders a client saved and false for shares.
        /// </summary>
        [DataMember]
        public bool IsCustom { get; set; }

        [DataMember]
        public List<FolderItem> Items { get; set; }
    }
}
