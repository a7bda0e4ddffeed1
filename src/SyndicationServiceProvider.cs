/*
 * Serves the WCF contract for one client session. Its constructor runs inside the opening call: it
 * hooks the session channel's events and registers the instance with the shared broker, and the
 * channel's Closed event unregisters it. Each operation forwards to the broker and turns a
 * CommunicationException or TimeoutException into a logged default result; any other exception
 * reaches WCF.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using log4net;

using JalraNo.Feedsource.Model;
using JalraNo.Feedsource.Model.Entities;
using System.Collections.Generic;

namespace JalraNo.Feedsource.Provider
{
    /// <summary>
    /// PerSession gives each client session its own instance, and Multiple lets calls on one
    /// session run at the same time. With UseSynchronizationContext false, calls run on WCF's own
    /// threads instead of a captured context.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class SyndicationServiceProvider : ISyndicationServiceProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The process-wide broker; every session instance holds the same one.
        /// </summary>
        private readonly SyndicationServiceProviderBroker _broker;
         
        public SyndicationServiceProvider()
        {
            try
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug("Instantiating");
                }

                // The opening, opened, faulted and closing handlers only log, so they are attached
                // only when debug logging is on at construction.
                if (Log.IsDebugEnabled)
                {
                    OperationContext.Current.Channel.Opening += ChannelOpening;
                }

                if (Log.IsDebugEnabled)
                {
                    OperationContext.Current.Channel.Opened += ChannelOpened;
                }

                if (Log.IsDebugEnabled)
                {
                    OperationContext.Current.Channel.Faulted += ChannelFaulted;
                }

                if (Log.IsDebugEnabled)
                {
                    OperationContext.Current.Channel.Closing += ChannelClosing;
                }

                // Always attached, because closing the channel is what removes this instance from
                // the broker's connections.
                OperationContext.Current.Channel.Closed += ChannelClosed;
                
                // Reading Instance may build the broker, and building it starts the syndication
                // manager if that manager is stopped.
                _broker = SyndicationServiceProviderBroker.Instance;
                _broker.Connect(this);
            }
            catch (Exception ex)
            {
                if (Log.IsErrorEnabled)
                {
                    Log.Error("Error instantiating SyndicationServiceProvider", ex);
                }

                throw;
            }
        }

        private void ChannelOpening(object sender, EventArgs e)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Channel opening");
            }
        }

        private void ChannelOpened(object sender, EventArgs e)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Channel opened");
            }
        }

        private void ChannelFaulted(object sender, EventArgs e)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Channel faulted");
            }
        }

        private void ChannelClosing(object sender, EventArgs e)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Channel closing");
            }
        }

        private void ChannelClosed(object sender, EventArgs e)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Channel closed");
            }

            // An error while disconnecting is only logged, so the channel's close continues.
            try
            {
                _broker.Disconnect(this);
            }
            catch (Exception ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(ex.Message);
                }
            }
        }

        /// <summary>
        /// The manager always builds a list, so a null here means the broker call failed with a
        /// communication or timeout error.
        /// </summary>
        public List<SyndicatedFolderWrapper> GetFolders(bool populateFolderItems)
        {
            try
            {
                return _broker.GetFolders(populateFolderItems);
            }
            catch (CommunicationException ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(ex.Message, ex);
                }
            }
            catch (TimeoutException ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(ex.Message, ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Null means either that no folder has this Id or that the call hit a communication or
        /// timeout error.
        /// </summary>
        public SyndicatedFolderWrapper GetFolder(Guid id)
        {
            try
            {
                return _broker.GetFolder(id);
            }
            catch (CommunicationException ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(ex.Message, ex);
                }
            }
            catch (TimeoutException ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(ex.Message, ex);
                }
            }

            return null;
        }

        /// <summary>
        /// A caught error is logged and the call returns normally, so the caller is not told that
        /// the update failed.
        /// </summary>
        public void UpdateFolder(SyndicatedFolderWrapper folder)
        {
            try
            {
                _broker.UpdateFolder(folder);
            }
            catch (CommunicationException ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(ex.Message, ex);
                }
            }
            catch (TimeoutException ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// As with UpdateFolder, a caught error is only logged, so a failed removal looks the same
        /// to the caller as a successful one.
        /// </summary>
        public void RemoveFolder(Guid id)
        {
            try
            {
                _broker.RemoveFolder(id);
            }
            catch (CommunicationException ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(ex.Message, ex);
                }
            }
            catch (TimeoutException ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// False is returned both for an invalid license and when the broker call hit a
        /// communication or timeout error.
        /// </summary>
        public bool IsLicenseValid()
        {
            try
            {
                return _broker.IsLicenseValid();
            }
            catch (CommunicationException ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(ex.Message, ex);
                }
            }
            catch (TimeoutException ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(ex.Message, ex);
                }
            }

            return false;
        }

        /// <summary>
        /// DateTime.MinValue is returned when the call fails, so that value marks a failure, not a
        /// real expiry date.
        /// </summary>
        public DateTime GetLicenseExpiry()
        {
            try
            {
                return _broker.GetLicenseExpiry();
            }
            catch (CommunicationException ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(ex.Message, ex);
                }
            }
            catch (TimeoutException ex)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(ex.Message, ex);
                }
            }

            return DateTime.MinValue;
        }
    }
}
