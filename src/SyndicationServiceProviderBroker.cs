/*
 * Keeps one process-wide broker between the per-session service instances and the shared
 * syndication and license managers. Its constructor runs once for the singleton. When built inside
 * a WCF call it hooks the service host's Closing and Faulted events, either of which later stops
 * the syndication manager. It also starts that manager if it is stopped. Sessions add and remove
 * themselves from an observable connection list under a lock, and each change logs the count.
 */
using System;
using System.Reflection;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.Collections.Generic;
using System.Linq;
using log4net;

using JalraNo.Feedsource.Model;
using JalraNo.Feedsource.Model.Entities;

namespace JalraNo.Feedsource.Provider
{
    public class SyndicationServiceProviderBroker
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static SyndicationServiceProviderBroker _instance;
        private static readonly object _instanceSync = new object();

        /// <summary>
        /// The lazy singleton is built under a lock, so concurrent first sessions share one broker
        /// and its host handlers.
        /// </summary>
        public static SyndicationServiceProviderBroker Instance
        {
            get
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug("Checking _instance");
                }

                lock (_instanceSync)
                {
                    if (_instance == null)
                    {
                        if (Log.IsDebugEnabled)
                        {
                            Log.Debug("_instance was null");
                        }

                        _instance = new SyndicationServiceProviderBroker();
                    }
                }

                if (Log.IsDebugEnabled)
                {
                    Log.Debug("Returning _instance");
                }

                return _instance;
            }
        }

        private readonly ISyndicationManager _syndicationManager;
        private readonly ILicenseManager _licenseManager;
        
        /// <summary>
        /// Connected session instances. ObservableCollection is not thread-safe and sessions run on
        /// different threads, so Connect and Disconnect change it only under _sync.
        /// </summary>
        private readonly ObservableCollection<ISyndicationServiceProvider> _connections = new ObservableCollection<ISyndicationServiceProvider>();
        private readonly object _sync = new object();
        
        public SyndicationServiceProviderBroker()
        {
            try
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug("Instantiating");
                }

                // OperationContext.Current is null when the broker is first built outside a
                // service call. The host events are then not hooked, and this class does not stop
                // the manager when the host shuts down.
                if (OperationContext.Current != null)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug("Registering Service Host event handlers");
                    }

                    OperationContext.Current.Host.Closing += ServiceHostClosing;
                    OperationContext.Current.Host.Faulted += ServiceHostFaulted;
                }
                
                _connections.CollectionChanged += ConnectionsCollectionChanged;
                // Both managers are shared singletons, so every session reads and edits the same
                // folders and license.
                _licenseManager = LicenseManager.Instance;
                _syndicationManager = SyndicationManager.Instance;

                // Stopped starts true, so the manager is started on first use unless its host has
                // started it already.
                if (_syndicationManager.Stopped)
                {
                    _syndicationManager.Start();   
                }
            }
            catch (Exception ex)
            {
                if (Log.IsErrorEnabled)
                {
                    Log.Error("Error instantiating SyndicationServiceProviderBroker", ex);
                }

                throw;
            }
        }

        /// <summary>
        /// Runs on the thread that changed the collection, inside the _sync lock held by Connect or
        /// Disconnect, so the logged count reflects that change.
        /// </summary>
        private void ConnectionsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (_connections != null)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("{0} current connections", _connections.Count));
                }
            }
        }

        private void ServiceHostClosing(object sender, EventArgs e)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("ServiceHostClosing()");
            }

            // Closing and Faulted can both fire for one host; with the Stopped check, only the
            // first of them calls Stop.
            if (!_syndicationManager.Stopped)
            {
                _syndicationManager.Stop();
            }
        }

        private void ServiceHostFaulted(object sender, EventArgs e)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("ServiceHostFaulted()");
            }

            if (!_syndicationManager.Stopped)
            {
                _syndicationManager.Stop();
            }
        }

        public void Connect(SyndicationServiceProvider connection)
        {
            lock (_sync)
            {
                try
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(string.Format("Connect({0})", connection));
                    }

                    _connections.Add(connection);
                }
                catch (Exception ex)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(ex.Message);
                    }
                }
            }
        }

        public void Disconnect(SyndicationServiceProvider connection)
        {
            lock (_sync)
            {
                try
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(string.Format("Disconnect({0})", connection));
                    }

                    // Remove returns false and changes nothing when the instance is not listed, so
                    // a repeated Disconnect has no effect.
                    _connections.Remove(connection);
                }
                catch (Exception ex)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The pass-through calls add no locking or error handling of their own, so exceptions from
        /// the managers go back to the session instance that called.
        /// </summary>
        public SyndicatedFolderWrapper GetFolder(Guid id)
        {
            return _syndicationManager.GetFolder(id);
        }

        public List<SyndicatedFolderWrapper> GetFolders(bool populateFolderItems)
        {
            return _syndicationManager.GetFolders(populateFolderItems);
        }

        public void UpdateFolder(SyndicatedFolderWrapper folder)
        {
            _syndicationManager.UpdateFolder(folder);
        }

        public void RemoveFolder(Guid id)
        {
            _syndicationManager.RemoveFolder(id);
        }

        public bool IsLicenseValid()
        {
            // Every session gets the answer from the same shared license manager.
            return _licenseManager.IsLicenseValid();
        }

        public DateTime GetLicenseExpiry()
        {
            return _licenseManager.GetLicenseExiry();
        }
    }
}
