/*
 * End-to-end tests that drive a running service through its client channel. Each test starts the
 * service from a fresh program folder, saves folders with UpdateFolder, makes real file changes in
 * temporary folders and polls GetFolders until the recorded changes appear. They pin down how
 * folders are matched by path, how changes are filtered and capped, and that saved data survive a
 * restart.
 */
using System;
using System.IO;
using System.Linq;

using JalraNo.Feedsource.Model;
using Xunit;

namespace JalraNo.Feedsource.Provider.Tests
{
    public class FolderTests
    {
        [Fact]
        public void FoldersAreSavedFoundUpdatedAndRemovedByPath()
        {
            // A fresh temporary folder, so no share or earlier saved folder shares its path.
            var path = Service.NewFolder();

            using (var service = new Service(Service.NewProgramFolder()))
            {
                // An empty Id with a new path saves a new folder, which gets a non-empty Id and
                // counts as custom.
                service.Client.UpdateFolder(new SyndicatedFolderWrapper() { Path = path, RecentItems = 5 });
                var saved = service.Client.GetFolders(false).Single(f => f.Path == path);
                Assert.NotEqual(Guid.Empty, saved.Id);
                Assert.True(saved.IsCustom);
                Assert.Equal(path, service.Client.GetFolder(saved.Id).Path);
                // An unknown Id gives null, not a fault.
                Assert.Null(service.Client.GetFolder(Guid.NewGuid()));

                // Paths match without regard to case, so this updates the one saved folder,
                // keeping its Id, instead of adding another.
                service.Client.UpdateFolder(new SyndicatedFolderWrapper() { Path = path.ToUpperInvariant(), RecentItems = 7 });
                var updated = service.Client.GetFolders(false).Single(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
                Assert.Equal(saved.Id, updated.Id);
                Assert.Equal(7, updated.RecentItems);

                // A known Id sent with a new path saves a second folder, under an Id of its own.
                var moved = Service.NewFolder();
                service.Client.UpdateFolder(new SyndicatedFolderWrapper() { Id = saved.Id, Path = moved, RecentItems = 5 });
                Assert.NotEqual(saved.Id, service.Client.GetFolders(false).Single(f => f.Path == moved).Id);
                // The first folder keeps its path, so the Id in the request did not move it.
                Assert.Equal(path, service.Client.GetFolder(saved.Id).Path);

                // Removing an unknown Id does nothing and leaves the saved folder in place.
                service.Client.RemoveFolder(Guid.NewGuid());
                Assert.NotNull(service.Client.GetFolder(saved.Id));
                service.Client.RemoveFolder(saved.Id);
                Assert.Null(service.Client.GetFolder(saved.Id));
            }
        }

        [Fact]
        public void ChangesOfTheIncludedKindsAreRecordedNewestFirstUpToRecentItems()
        {
            var watched = Service.NewFolder();
            Directory.CreateDirectory(Path.Combine(watched, "sub"));

            using (var service = new Service(Service.NewProgramFolder()))
            {
                // RecentItems = 2 caps the record at the two newest changes, IncludeSubfolders
                // lets sub/c.txt through, and IncludeChanged is off, so the writes' Changed events
                // are not recorded.
                service.Client.UpdateFolder(new SyndicatedFolderWrapper() { Path = watched, Enabled = true, IncludeCreated = true, IncludeDeleted = true, IncludeSubfolders = true, Filter = "*.txt", RecentItems = 2 });
                // Confirms the watcher is live before the changes that count are made.
                service.CreateUntilRecorded(watched, "probe.txt");

                // Mono raises each watcher event on a thread-pool thread of its own, so changes made
                // at once may be recorded in any order: each waits for the one before it.
                File.WriteAllText(Path.Combine(watched, "skip.log"), "b");
                File.WriteAllText(Path.Combine(watched, "a.txt"), "a");
                Service.Eventually(() => service.Items(watched).First() == "Created a.txt");
                File.WriteAllText(Path.Combine(watched, "sub", "c.txt"), "c");
                Service.Eventually(() => service.Items(watched).First() == "Created c.txt");
                File.Delete(Path.Combine(watched, "a.txt"));

                Service.Eventually(() => service.Items(watched).First() == "Deleted a.txt");
                // Of probe.txt, a.txt, c.txt and the deletion, only the two newest survive the
                // cap, newest first.
                Assert.Equal(new[] { "Deleted a.txt", "Created c.txt" }, service.Items(watched));

                var folder = service.Client.GetFolders(false).Single(f => f.Path == watched);
                // Asked without items, both GetFolders and GetFolder leave Items null, not empty.
                Assert.Null(folder.Items);
                Assert.Null(service.Client.GetFolder(folder.Id).Items);
            }
        }

        [Fact]
        public void FilterKeepsOnlyMatchingNamesOrDropsThemWhenExcluding()
        {
            var unfiltered = Service.NewFolder();
            var included = Service.NewFolder();
            var excluded = Service.NewFolder();

            using (var service = new Service(Service.NewProgramFolder()))
            {
                service.Client.UpdateFolder(new SyndicatedFolderWrapper() { Path = unfiltered, Enabled = true, IncludeCreated = true, RecentItems = 10 });
                // ?.TXT becomes ^.\.TXT$ matched without case, so a.txt passes while ab.txt (two
                // characters) and c.log do not.
                service.Client.UpdateFolder(new SyndicatedFolderWrapper() { Path = included, Enabled = true, IncludeCreated = true, Filter = "?.TXT", RecentItems = 10 });
                // With FilterExcludeMatches the match is inverted: the .txt names are dropped and
                // c.log is kept.
                service.Client.UpdateFolder(new SyndicatedFolderWrapper() { Path = excluded, Enabled = true, IncludeCreated = true, Filter = "*.txt", FilterExcludeMatches = true, RecentItems = 10 });
                // Each probe name passes its folder's filter; the excluding folder gets p.log
                // because p.txt would be dropped there.
                service.CreateUntilRecorded(unfiltered, "p.txt");
                service.CreateUntilRecorded(included, "p.txt");
                service.CreateUntilRecorded(excluded, "p.log");

                foreach (var folder in new[] { included, excluded, unfiltered })
                {
                    // The same three names go into each folder, so only the filters differ.
                    File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
                    File.WriteAllText(Path.Combine(folder, "ab.txt"), "b");
                    File.WriteAllText(Path.Combine(folder, "c.log"), "c");
                }

                // Waits for the changes each folder keeps; those its filter drops were made with them.
                Service.Eventually(() => WithoutProbes(service, unfiltered).Length == 3 && WithoutProbes(service, included).Any() && WithoutProbes(service, excluded).Any());
                // Only a.txt fits ?.TXT, and only c.log escapes the *.txt exclusion.
                Assert.Equal(new[] { "Created a.txt" }, WithoutProbes(service, included));
                Assert.Equal(new[] { "Created c.log" }, WithoutProbes(service, excluded));
            }
        }

        [Fact]
        public void SavedFoldersAndItemsAreReloadedAndWatchedAfterARestart()
        {
            // Both runs use one program folder, so the second run reads the data file the first
            // left behind.
            var program = Service.NewProgramFolder();
            var watched = Service.NewFolder();
            Guid id;

            using (var service = new Service(program))
            {
                service.Client.UpdateFolder(new SyndicatedFolderWrapper() { Path = watched, Enabled = true, IncludeCreated = true, RecentItems = 10 });
                service.CreateUntilRecorded(watched, "a.txt");
                id = service.Client.GetFolders(false).Single(f => f.Path == watched).Id;
            }

            using (var service = new Service(program))
            {
                // Recording b.txt shows the reloaded, enabled folder is watched again with no new
                // UpdateFolder call.
                service.CreateUntilRecorded(watched, "b.txt");
                Assert.Equal("Created b.txt", service.Items(watched).First());
                // The first run's a.txt is still kept, now as the oldest item.
                Assert.Equal("Created a.txt", service.Items(watched).Last());
                Assert.Equal(id, service.Client.GetFolders(false).Single(f => f.Path == watched).Id);
            }
        }

        /// <summary>
        /// Drops the probes' records (Created p.*) so only the test's own changes are compared.
        /// </summary>
        private static string[] WithoutProbes(Service service, string folder)
        {
            return service.Items(folder).Where(i => !i.StartsWith("Created p.")).ToArray();
        }
    }
}
