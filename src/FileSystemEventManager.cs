using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using log4net;

using JalraNo.Feedsource.Model.Entities;

namespace JalraNo.Feedsource.Model.FileSystemEvents
{
    /// <summary>
    /// Keeps the saved folders with their recorded changes in the data file named by the DataFile
    /// setting, which it holds open from construction until Close.
    /// </summary>
    public class FileSystemEventManager
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(List<Folder>));
        private readonly FileStream _file;
        private readonly object _sync = new object();

        public FileSystemEventManager()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["DataFile"]);

            if (Log.IsDebugEnabled)
            {
                Log.Debug(string.Format("Opening {0}", path));
            }

            _file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            Folders = _file.Length > 0 ? (List<Folder>)_serializer.Deserialize(_file) : new List<Folder>();
        }

        /// <summary>
        /// Replaced rather than changed, like each folder's Items, so callers on other threads can
        /// enumerate what they read while the list is updated.
        /// </summary>
        public List<Folder> Folders
        {
            get;
            private set;
        }

        public void AddFolder(Folder folder)
        {
            lock (_sync)
            {
                Folders = Folders.Concat(new[] { folder }).ToList();
            }
        }

        public void RemoveFolder(Folder folder)
        {
            lock (_sync)
            {
                Folders = Folders.Where(f => f != folder).ToList();
            }
        }

        /// <summary>
        /// Records a change as the newest item of the saved folder that the watcher's path belongs
        /// to, keeping at most RecentItems items; a change from no saved folder, or whose file name
        /// the folder's Filter leaves out, is dropped.
        /// </summary>
        public void AddFileSystemEvent(FileSystemChangedEventArgs e)
        {
            lock (_sync)
            {
                var folder = Folders.Where(f => f.Path.Equals(e.Path, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                if (folder != null && IsIncluded(folder, Path.GetFileName(e.Name)))
                {
                    var item = new FolderItem()
                    {
                        ChangeType = e.ChangeType,
                        FullPath = e.FullPath,
                        OldFullPath = e.OldFullPath,
                        Time = e.Time
                    };

                    folder.Items = new[] { item }.Concat(folder.Items).Take(folder.RecentItems).ToList();
                }
                else if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Dropping {0} {1}", e.ChangeType, e.FullPath));
                }
            }
        }

        /// <summary>
        /// The Filter is a wildcard pattern like a watcher's own (*.txt), matched against the file
        /// name without regard to case; an empty Filter lets every name through.
        /// </summary>
        private static bool IsIncluded(Folder folder, string name)
        {
            if (string.IsNullOrEmpty(folder.Filter))
            {
                return true;
            }

            var pattern = "^" + Regex.Escape(folder.Filter).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";

            return Regex.IsMatch(name, pattern, RegexOptions.IgnoreCase) != folder.FilterExcludeMatches;
        }

        public void Save()
        {
            lock (_sync)
            {
                _file.SetLength(0);
                _serializer.Serialize(_file, Folders);
                _file.Flush();
            }
        }

        public void Close()
        {
            _file.Close();
        }
    }
}
