/*
 * A saved folder as the data file holds it: FileSystemEventManager reads and writes lists of it
 * with XmlSerializer, which builds it through the public parameterless constructor and settable
 * properties.
 */
using System;
using System.Collections.Generic;

namespace JalraNo.Feedsource.Model.Entities
{
    /// <summary>
    /// A saved folder with its settings and its recorded changes, newest first.
    /// </summary>
    public class Folder
    {
        public Folder()
        {
            // Items starts empty so that a new folder, and the Concat in AddFileSystemEvent, never
            // meet a null list.
            Items = new List<FolderItem>();
        }

        public Guid FolderId { get; set; }

        public string Path { get; set; }

        public bool Enabled { get; set; }

        public string Filter { get; set; }

        public bool FilterExcludeMatches { get; set; }

        public bool IncludeChanged { get; set; }

        public bool IncludeCreated { get; set; }

        public bool IncludeDeleted { get; set; }

        public bool IncludeRenamed { get; set; }

        public bool IncludeSubfolders { get; set; }

        /// <summary>
        /// AddFileSystemEvent's Take keeps at most this many items; zero or less keeps none.
        /// </summary>
        public int RecentItems { get; set; }

        public DateTime LastUpdated { get; set; }

        public List<FolderItem> Items { get; set; }
    }
}
