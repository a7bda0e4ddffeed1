using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;

using JalraNo.Feedsource.Model;
using Xunit;

// The service listens on one address from App.config, so its runs take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalraNo.Feedsource.Provider.Tests
{
    /// <summary>
    /// Runs the built service as the README starts it, mono on the exe, from a folder of its own
    /// that holds its data file; Dispose presses Enter and waits for the service to stop.
    /// </summary>
    public sealed class Service : IDisposable
    {
        private const string Program = "JalraNo.Feedsource.Provider.exe";
        private readonly Process _process;

        public Service(string folder)
        {
            var ready = new ManualResetEventSlim();

            _process = new Process() { StartInfo = new ProcessStartInfo("mono", Path.Combine(folder, Program)) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true } };
            _process.OutputDataReceived += (sender, e) => { if (e.Data == "Press Enter to stop") ready.Set(); };
            _process.Start();
            _process.BeginOutputReadLine();
            Assert.True(ready.Wait(TimeSpan.FromSeconds(60)), "The service did not start");

            Client = ChannelFactory<ISyndicationServiceProvider>.CreateChannel(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://localhost:8733/Feedsource"));
        }

        public ISyndicationServiceProvider Client { get; private set; }

        /// <summary>
        /// A new folder holding the built program with its App.config.
        /// </summary>
        public static string NewProgramFolder()
        {
            var folder = NewFolder();

            foreach (var name in new[] { Program, Program + ".config", "log4net.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, name));
            }

            return folder;
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        /// <summary>
        /// Waits up to 20 seconds for what the service records from a watcher.
        /// </summary>
        public static void Eventually(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(20);

            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "Timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The folder's recorded changes, newest first, as "ChangeType name".
        /// </summary>
        public string[] Items(string folder)
        {
            return Client.GetFolders(true).Single(f => f.Path == folder).Items.Select(i => i.ChangeType + " " + Path.GetFileName(i.FullPath)).ToArray();
        }

        /// <summary>
        /// Creates the file anew until the service records it, since a folder's watcher starts a
        /// moment after the service learns of the folder.
        /// </summary>
        public void CreateUntilRecorded(string folder, string name)
        {
            var path = Path.Combine(folder, name);

            Eventually(() =>
            {
                File.Delete(path);
                File.WriteAllText(path, name);
                Thread.Sleep(200);
                return Items(folder).Contains("Created " + name);
            });
        }

        public void Dispose()
        {
            ((IClientChannel)Client).Abort();
            _process.StandardInput.WriteLine();
            Assert.True(_process.WaitForExit(60000), "The service did not stop");
        }
    }
}
