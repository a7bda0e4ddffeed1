using System;
using System.IO;

namespace JalraNo.Feedsource.Model.Entities
{
    /// <summary>
    /// One recorded change in a folder; OldFullPath is set only for a rename.
    /// </summary>
    public class FolderItem
    {
        public WatcherChangeTypes ChangeType { get; set; }

        public string FullPath { get; set; }

        public string OldFullPath { get; set; }

        public DateTime Time { get; set; }
    }
}
