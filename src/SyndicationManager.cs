/*
 * Watches configured folders for file changes and hands each change, one at a time and in arrival
 * order, to a FileSystemEventManager that also holds and saves the folder settings. Start launches
 * one watcher per enabled folder on thread-pool threads. Watcher callbacks push changes onto a
 * locked queue, and a single worker thread, created on the first change, drains that queue and
 * sleeps on an auto-reset event when it is empty. UpdateFolder and RemoveFolder edit the stored
 * folders and replace or dispose the matching watcher, which they find by path. Stop disposes
 * every watcher, interrupts and joins the worker, then saves and closes the manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using log4net;

using JalraNo.Feedsource.Model;
using JalraNo.Feedsource.Model.Entities;
using JalraNo.Feedsource.Model.FileSystemEvents;
using JalraNo.Feedsource.Provider.Win32;

namespace JalraNo.Feedsource.Provider
{
    public class SyndicationManager : ISyndicationManager
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static SyndicationManager _instance;
        /// <summary>
        /// Signals the worker that the queue has items. An AutoResetEvent releases one wait per
        /// Set, and several Sets before a wait collapse into one. That is enough because the worker
        /// drains the whole queue before it waits again.
        /// </summary>
        private readonly EventWaitHandle _waitHandle;
        /// <summary>
        /// Changes waiting for the worker, filled by watcher callbacks and emptied by the worker;
        /// both sides lock this queue around Enqueue and Dequeue.
        /// </summary>
        private readonly Queue<FileSystemChangedEventArgs> _work;
        /// <summary>
        /// Live watchers, one per started folder; when a folder is updated or removed, its watcher
        /// is found here by Path, ignoring case.
        /// </summary>
        private readonly List<FileSystemWatcher> _watchers;
        /// <summary>
        /// Holds the folder list and receives the change events; it is saved after each folder
        /// edit, and saved and closed on Stop.
        /// </summary>
        private readonly FileSystemEventManager _manager;
        /// <summary>
        /// Null until the first change arrives, then replaced whenever an event finds the previous
        /// worker no longer alive.
        /// </summary>
        private Thread _worker;

        public static SyndicationManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SyndicationManager();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Starts as true, as nothing is watched until Start; the broker checks this to decide
        /// whether to call Start.
        /// </summary>
        public bool Stopped
        {
            get;
            private set;
        }

        public SyndicationManager()
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Instantiating");
            }

            try
            {
                _work = new Queue<FileSystemChangedEventArgs>();
                _watchers = new List<FileSystemWatcher>();

                // Created signalled, so the first WaitOne returns at once and the loop rechecks
                // the queue instead of blocking.
                _waitHandle = new AutoResetEvent(true);
                _manager = new FileSystemEventManager();
                Stopped = true;
            }
            catch (Exception ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Error("Error instantiating SyndicationManager", ex);
                }

                throw;
            }
        }

        /// <summary>
        /// Lets StartFileSystemWatcher run through BeginInvoke on a thread-pool thread, so Start
        /// and UpdateFolder return without waiting for the directory checks.
        /// </summary>
        private delegate void AsyncMethodCaller(Folder folder);

        public void Start()
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Start()");
            }

            // Only enabled folders are started, and each watcher is built asynchronously, so
            // watchers may not exist yet when Start returns.
            foreach (var folder in _manager.Folders.Where(f => f.Enabled))
            {
                StartFileSystemWatcherAsync(folder);
            }

            // Set without waiting for the asynchronous starts, so a false Stopped means watchers
            // were requested, not that they are running.
            Stopped = false;
        }

        public void Stop()
        {
            // A Stop while already stopped does nothing, so the manager is not saved and closed a
            // second time.
            if (!Stopped)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug("Stop()");
                }

                try
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug("Disposing _watchers");
                    }

                    // Watchers are disposed and leave _watchers, so a later Start adds new watchers
                    // to an empty list.
                    lock (_watchers)
                    {
                        foreach (var watcher in _watchers)
                        {
                            DisposeWatcher(watcher);
                        }

                        _watchers.Clear();
                    }

                    if (_worker != null)
                    {
                        if (Log.IsDebugEnabled)
                        {
                            Log.Debug("Interrupting _worker");
                        }

                        // Interrupt raises ThreadInterruptedException in the worker at its next
                        // blocking call, such as WaitOne on an empty queue, and that ends its
                        // loop. Join then holds Stop until the worker has exited, so the worker
                        // has finished before the manager is saved and closed below.
                        _worker.Interrupt();
                        _worker.Join();
                    }
                }
                catch (Exception ex)
                {
                    // A failure while disposing or joining is only logged; the finally block still
                    // saves and closes the manager and marks the service stopped.
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(ex);
                    }
                }
                finally
                {
                    CloseAggregationManager();

                    Stopped = true;

                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug("Stopped");
                    }
                }
            }
        }

        /// <summary>
        /// Disposes first so the watcher stops raising events before it leaves the list; the
        /// dispose happens outside the lock and the removal inside it.
        /// </summary>
        private void DisposeAndRemoveWatcher(FileSystemWatcher watcher)
        {
            if (watcher != null)
            {
                DisposeWatcher(watcher);
                RemoveWatcher(watcher);
            }
        }

        private void RemoveWatcher(FileSystemWatcher watcher)
        {
            if (watcher != null)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Removing FileSystemWatcher for {0}", watcher.Path));
                }

                lock (_watchers)
                {
                    _watchers.Remove(watcher);
                }
            }
        }

        private void DisposeWatcher(FileSystemWatcher watcher)
        {
            if (watcher != null)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Disposing FileSystemWatcher for {0}", watcher.Path));
                }

                // Turns off monitoring before Dispose releases the watcher.
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
        }

        private void StartFileSystemWatcherAsync(Folder folder)
        {
            if (folder != null)
            {
                var caller = new AsyncMethodCaller(StartFileSystemWatcher);
                // The async result is never collected, and StartFileSystemWatcher catches its own
                // exceptions, so failures appear only in the log.
                caller.BeginInvoke(folder, null, null);
            }
        }

        private void StartFileSystemWatcher(Folder folder)
        {
            try
            {
                // Rechecked on the pool thread, because the flag may have changed since the call
                // was queued.
                if (folder.Enabled)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(string.Format("Instantiating FileSystemWatcher for {0} as {1}", folder.Path, Environment.UserName));
                    }

                    // A missing or unreachable path is logged and no watcher is made. The folder
                    // stays stored and enabled, and it is tried again only on a later Start or
                    // UpdateFolder.
                    if (Directory.Exists(folder.Path))
                    {
                        var watcher = new FileSystemWatcher(folder.Path);

                        if (folder.IncludeSubfolders)
                        {
                            watcher.IncludeSubdirectories = true;
                        }

                        // Only the chosen kinds of change are subscribed, all to the same handler;
                        // a kind that is not included puts nothing into the queue.
                        if (folder.IncludeCreated)
                        {
                            watcher.Created += FileSystemEvent;
                        }

                        if (folder.IncludeChanged)
                        {
                            watcher.Changed += FileSystemEvent;
                        }

                        if (folder.IncludeDeleted)
                        {
                            watcher.Deleted += FileSystemEvent;
                        }
                        
                        if (folder.IncludeRenamed)
                        {
                            watcher.Renamed += FileSystemEvent;
                        }

                        watcher.Error += FileSystemEventError;

                        // Size in bytes of the watcher's buffer for pending notifications. When a
                        // burst of changes exceeds it, the watcher raises Error, which
                        // FileSystemEventError only logs, and those notifications are lost.
                        watcher.InternalBufferSize = 32768;
                        // Monitoring begins here, before the watcher is in _watchers, so changes
                        // can already be queued by then.
                        watcher.EnableRaisingEvents = true;

                        // Reached from thread-pool threads while Stop, UpdateFolder and RemoveFolder
                        // use the list, so each takes its lock.
                        lock (_watchers)
                        {
                            _watchers.Add(watcher);
                        }
                    }
                    else if (Log.IsErrorEnabled)
                    {
                        Log.Error(string.Format("Instantiating FileSystemWatcher for {0} failed (Folder does not exist or is inaccessible)", folder.Path));
                    }
                }
                else if (Log.IsDebugEnabled)
                {
                    Log.Debug("Folder not enabled");
                }
            }
            catch (Exception ex)
            {
                if (Log.IsErrorEnabled)
                {
                        Log.Error(string.Format("Instantiating FileSystemWatcher failed ({0})", ex.Message));
                }
            }
        }

        private void FileSystemEvent(object sender, FileSystemEventArgs e)
        {
            // The cast gives null if the sender is not a FileSystemWatcher, and the change is
            // queued with that value either way.
            QueueFileSystemChangedEvent(sender as FileSystemWatcher, e);
        }

        private void FileSystemEventError(object sender, ErrorEventArgs e)
        {
            if (Log.IsErrorEnabled)
            {
                // Reports watcher errors, such as a buffer overflow, to the log only; the watcher
                // is not restarted here.
                Log.Error("FileSystemEventError", e.GetException());
            }
        }

        /// <summary>
        /// Runs on the watcher's callback threads, several at a time, while the worker thread reads
        /// the queue, so both take its lock.
        /// </summary>
        private void QueueFileSystemChangedEvent(FileSystemWatcher sender, FileSystemEventArgs e)
        {
            try
            {
                lock (_work)
                {
                    _work.Enqueue(new FileSystemChangedEventArgs(sender, e));

                    // The worker is created lazily on the first event, so a service that sees no
                    // events never starts one, and again after it has stopped. A running worker is
                    // signalled even between its empty check and its WaitOne, which then returns.
                    if (_worker == null || !_worker.IsAlive)
                    {
                        _stop = false;
                        _worker = new Thread(ProcessFileSystemChangedEvent);
                        _worker.Start();
                    }
                    else
                    {
                        _waitHandle.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Error queuing event: {0}", ex.Message));
                }
            }            
        }
        
        /// <summary>
        /// Set when the worker stops through an interrupt or an error, and reset before a new
        /// worker starts.
        /// </summary>
        private static bool _stop = false;
        /// <summary>
        /// Takes one change at a time and passes it to the manager, waiting on _waitHandle while
        /// the queue is empty. It returns on any exception, after which the next queued change
        /// starts a new worker.
        /// </summary>
        private void ProcessFileSystemChangedEvent()
        {
            try
            {
                while (!_stop)
                {
                    if (_work.Count > 0)
                    {
                        FileSystemChangedEventArgs changed;

                        lock (_work)
                        {
                            changed = _work.Dequeue();
                        }

                        if (changed != null)
                        {
                            // Handled outside the lock, so callbacks can keep queueing while the
                            // manager processes this change.
                            ProcessFileSystemChangedEvent(changed);
                        }
                    }
                    else
                    {
                        // Blocks until a callback calls Set; the loop then checks the queue again.
                        _waitHandle.WaitOne();
                    }
                }
            }
            catch (InternalBufferOverflowException)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug("_worker buffer overflow");
                }
            }
            catch (ThreadInterruptedException)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug("_worker interrupted");
                }

                _stop = true;
            }
            catch (Exception ex)
            {
                if (Log.IsErrorEnabled)
                {
                    Log.Error("_worker error", ex);
                }

                _stop = true;
            }
            finally
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug("_worker stopped");
                }
            }
        }

        /// <summary>
        /// Saves, then closes the manager. Stop calls this from its finally block, after the worker
        /// has been joined or the attempt has failed.
        /// </summary>
        private void CloseAggregationManager()
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Closing _manager");
            }

            _manager.Save();
            _manager.Close();
        }

        private void ProcessFileSystemChangedEvent(FileSystemChangedEventArgs changed)
        {
            // Runs on the worker thread, so the manager receives changes one at a time, in the
            // order they were queued.
            _manager.AddFileSystemEvent(changed);
        }
        
        public List<SyndicatedFolderWrapper> GetFolders(bool populateFolderItems)
        {
            // The share list is read once per call and used both to mark stored folders and to add
            // shares that are not stored.
            var shares = Network.SharedFolders;
            var folders = new List<SyndicatedFolderWrapper>();

            // Each stored folder becomes a wrapper whose IsCustom is true unless some share has
            // the same path, ignoring case. For a stored C:\Data and a share c:\data, the entry
            // has IsCustom false.
            folders.AddRange(_manager.Folders.Select(f => new SyndicatedFolderWrapper(f, populateFolderItems) { IsCustom = !shares.Select(s => s.Path).Contains(f.Path, StringComparer.OrdinalIgnoreCase) }));
            // Shares whose path matches no entry added above are appended as wrappers of the
            // share, so a share that is also stored appears once, as the stored folder.
            folders.AddRange(shares.Where(s => !folders.Select(f => f.Path).Contains(s.Path, StringComparer.OrdinalIgnoreCase)).Select(s => new SyndicatedFolderWrapper(s, populateFolderItems)));

            // OrderBy uses the default string comparer, so paths are sorted with culture-sensitive
            // ordering.
            return folders.OrderBy(f => f.Path).ToList();
        }

        public SyndicatedFolderWrapper GetFolder(Guid id)
        {
            // Matched by Id; the result is null when no stored folder has that Id.
            var folder = _manager.Folders.Where(f => f.FolderId == id).FirstOrDefault();

            if (folder != null)
            {
                return new SyndicatedFolderWrapper(folder);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Folders are matched by path without regard to case, not by Id, so an update that sends a
        /// known Id with a new path creates a second folder, under a new Id.
        /// </summary>
        public void UpdateFolder(SyndicatedFolderWrapper folder)
        {
            var existing = _manager.Folders.Where(f => f.Path.Equals(folder.Path, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            // Modify existing folder
            if (existing != null)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Updating {0}", existing.Path));
                }

                FileSystemWatcher existingWatcher;

                lock (_watchers)
                {
                    // Watchers keep the path they were built with, the stored folder's path, so
                    // the request's path finds the watcher ignoring case.
                    existingWatcher = _watchers.Where(w => w.Path.Equals(folder.Path, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                }

                // Dispose and remove the existing watcher
                // to allow a new watcher to be created with the update settings
                if (existingWatcher != null)
                {
                    DisposeAndRemoveWatcher(existingWatcher);
                }

                // Path and FolderId are kept; every other setting is overwritten from the request,
                // and LastUpdated takes the local time.
                existing.Enabled = folder.Enabled;
                existing.Filter = folder.Filter;
                existing.FilterExcludeMatches = folder.FilterExcludeMatches;
                existing.IncludeChanged = folder.IncludeChanged;
                existing.IncludeCreated = folder.IncludeCreated;
                existing.IncludeDeleted = folder.IncludeDeleted;
                existing.IncludeRenamed = folder.IncludeRenamed;
                existing.IncludeSubfolders = folder.IncludeSubfolders;
                existing.RecentItems = folder.RecentItems;
                existing.LastUpdated = DateTime.Now;

                _manager.Save();
            }
            // Create new folder
            else
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Creating {0}", folder.Path));
                }

                // Keeps the client's Id when one is given and no folder holds it, so the client can
                // refer to the new folder by it; an empty or taken Id gets a fresh one.
                existing = new Folder()
                {
                    FolderId = folder.Id != Guid.Empty && !_manager.Folders.Any(f => f.FolderId == folder.Id) ? folder.Id : Guid.NewGuid(),
                    Path = folder.Path,
                    Enabled = folder.Enabled,
                    Filter = folder.Filter,
                    FilterExcludeMatches = folder.FilterExcludeMatches,
                    IncludeChanged = folder.IncludeChanged,
                    IncludeCreated = folder.IncludeCreated,
                    IncludeDeleted = folder.IncludeDeleted,
                    IncludeRenamed = folder.IncludeRenamed,
                    IncludeSubfolders = folder.IncludeSubfolders,
                    RecentItems = folder.RecentItems,
                    LastUpdated = DateTime.Now
                };

                _manager.AddFolder(existing);
                _manager.Save();
            }

            // Runs after either branch. A disabled folder ends with no watcher, because the old
            // one was disposed above, so clearing Enabled stops the watching.
            if (existing.Enabled)
            {
                StartFileSystemWatcherAsync(existing);
            }
        }

        public void RemoveFolder(Guid id)
        {
            // An unknown Id matches nothing and the call does nothing.
            var existing = _manager.Folders.Where(f => f.FolderId == id).FirstOrDefault();

            if (existing != null)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Removing {0}", existing.Path));
                }

                FileSystemWatcher watcher;

                lock (_watchers)
                {
                    watcher = _watchers.Where(w => w.Path.Equals(existing.Path, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                }

                // Dispose and remove the existing watcher
                if (watcher != null)
                {
                    // The watcher is disposed before the folder is removed from the manager and
                    // the change is saved.
                    DisposeAndRemoveWatcher(watcher);
                }

                _manager.RemoveFolder(existing);
                _manager.Save();
            }
        }
    }
}
