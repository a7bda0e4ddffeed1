using System.Collections.Generic;
using System.Linq;

using Microsoft.Win32;

using JalraNo.Feedsource.Model.Entities;

namespace JalraNo.Feedsource.Provider.Win32
{
    public static class Network
    {
        private const string SharesKey = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares";
        private const string PathPrefix = "Path=";

        /// <summary>
        /// The machine's disk shares (Type=0) as unsaved folders with an empty FolderId, read from
        /// the registry key where Windows keeps its shares; each value there is one share, a
        /// REG_MULTI_SZ of lines such as Path=C:\Data and Type=0. No key means no shares.
        /// </summary>
        public static List<Folder> SharedFolders
        {
            get
            {
                var shares = new List<Folder>();

                using (var key = Registry.LocalMachine.OpenSubKey(SharesKey))
                {
                    if (key != null)
                    {
                        foreach (var name in key.GetValueNames())
                        {
                            var lines = key.GetValue(name) as string[];

                            if (lines != null && lines.Contains("Type=0"))
                            {
                                var path = lines.Where(l => l.StartsWith(PathPrefix)).FirstOrDefault();

                                if (path != null)
                                {
                                    shares.Add(new Folder() { Path = path.Substring(PathPrefix.Length) });
                                }
                            }
                        }
                    }
                }

                return shares;
            }
        }
    }
}
