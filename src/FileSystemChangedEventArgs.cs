using System;
using System.IO;

namespace JalraNo.Feedsource.Model.FileSystemEvents
{
    /// <summary>
    /// Built on the watcher's thread; keeps what the store needs once the watcher's own arguments
    /// are gone.
    /// </summary>
    public class FileSystemChangedEventArgs : EventArgs
    {
        public FileSystemChangedEventArgs(FileSystemWatcher sender, FileSystemEventArgs e)
        {
            Path = sender.Path;
            ChangeType = e.ChangeType;
            FullPath = e.FullPath;
            Name = e.Name;
            Time = DateTime.Now;

            var renamed = e as RenamedEventArgs;

            if (renamed != null)
            {
                OldFullPath = renamed.OldFullPath;
            }
        }

        /// <summary>
        /// The watcher's path, which is the path of the folder it was built for.
        /// </summary>
        public string Path { get; private set; }

        public WatcherChangeTypes ChangeType { get; private set; }

        public string FullPath { get; private set; }

        /// <summary>
        /// Relative to the watcher's path, so it holds the subfolder for a change below it.
        /// </summary>
        public string Name { get; private set; }

        public string OldFullPath { get; private set; }

        public DateTime Time { get; private set; }
    }
}
