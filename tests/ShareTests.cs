/*
 * Tests how registry shares and saved folders are merged by GetFolders. Three share entries are
 * written under the key Network reads and removed again whatever the outcome: a disk share a
 * client also saves, a disk share never saved, and a printer share. Together with one custom
 * folder, each listed path must appear once, with the right Id and IsCustom.
 */
using System;
using System.Linq;

using JalraNo.Feedsource.Model;
using Microsoft.Win32;
using Xunit;

namespace JalraNo.Feedsource.Provider.Tests
{
    public class ShareTests
    {
        private const string SharesKey = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares";

        [Fact]
        public void SharesAndSavedFoldersAreListedOnceEach()
        {
            var savedShare = Service.NewFolder();
            var share = Service.NewFolder();
            var printer = Service.NewFolder();
            var custom = Service.NewFolder();
            // The value names, kept so that the finally block deletes exactly these entries.
            var names = new[] { "TestSaved", "TestShare", "TestPrinter" };

            using (var key = Registry.LocalMachine.CreateSubKey(SharesKey))
            {
                key.SetValue(names[0], new[] { "Path=" + savedShare, "Type=0" }, RegistryValueKind.MultiString);
                key.SetValue(names[1], new[] { "Path=" + share, "Type=0" }, RegistryValueKind.MultiString);
                // Type=1 is not a disk share, so Network skips it and the printer folder must not
                // be listed.
                key.SetValue(names[2], new[] { "Path=" + printer, "Type=1" }, RegistryValueKind.MultiString);
            }

            try
            {
                using (var service = new Service(Service.NewProgramFolder()))
                {
                    // Saved under an upper-cased path, so it must still match its share without
                    // regard to case.
                    service.Client.UpdateFolder(new SyndicatedFolderWrapper() { Path = savedShare.ToUpperInvariant() });
                    service.Client.UpdateFolder(new SyndicatedFolderWrapper() { Path = custom });

                    // ToDictionary would throw on a path listed twice, so this also checks that
                    // each is listed only once.
                    var folders = service.Client.GetFolders(false).Where(f => new[] { savedShare, share, printer, custom }.Contains(f.Path, StringComparer.OrdinalIgnoreCase)).ToDictionary(f => f.Path.ToLowerInvariant());

                    // Three, not four: the printer share is left out.
                    Assert.Equal(3, folders.Count);
                    Assert.False(folders[savedShare].IsCustom);
                    // A saved share keeps its saved Id yet is not custom, while an unsaved share
                    // has an empty Id.
                    Assert.NotEqual(Guid.Empty, folders[savedShare].Id);
                    Assert.False(folders[share].IsCustom);
                    Assert.Equal(Guid.Empty, folders[share].Id);
                    Assert.True(folders[custom].IsCustom);
                    Assert.NotEqual(Guid.Empty, folders[custom].Id);
                }
            }
            finally
            {
                // CreateSubKey opens the existing key, so the entries are removed even when an
                // assertion fails.
                using (var key = Registry.LocalMachine.CreateSubKey(SharesKey))
                {
                    foreach (var name in names)
                    {
                        key.DeleteValue(name);
                    }
                }
            }
        }
    }
}
