/*
 * Keeps a DLNA media server running or stopped according to a license check and the plugin's
 * EnableServer setting, and passes device queries through to the injected DLNAMediaServerManager.
 * The importing constructor reads the UPnP license limitation into a static flag, subscribes to
 * application startup and shutdown and to settings events, and starts the server if allowed. Later
 * settings changes, whether raised per property or on a save, rerun the same start-or-stop
 * decision. The public query methods fall back to doing nothing, or to returning null or false,
 * once Dispose has released the manager and set it to null.
 */
#define CODE_ANALYSIS
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Interop;
using Ellemex.Framework.MediaLibrary;
using DLNA.Plugin;
using MediaController.PlayTo;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.License;
using Elnolin.Plugins.DLNA.Helper;
using Elnolin.Plugins.DLNA.Data;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Olymp.Sdk.Helper;
using Ellemex.Library;
using Elnolin.Plugins.DLNA.Properties;



namespace Elnolin.Plugins.DLNA.ViewModels
{
    [Export]
    [Export("Core.MainViewModel.Observer", typeof(object))]
    [Export(typeof(IUPnPManager))]
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
    public sealed class UPnPManagerViewModel : IUPnPManager, IPartImportsSatisfiedNotification, IDisposable
    {
        /// <summary>
        /// True if UPnP is supported (by license)
        /// </summary>
        private static bool isUPnPSupported;
        /// <summary>
        /// Instance variable DLNAMediaServerManager
        /// </summary>
        private DLNAMediaServerManager m_DLNAMediaServerManager;
        /// <summary>
        /// Set to true only around the constructor's own Save call, so that Default_SettingsSaving
        /// ignores that save and does not start or stop the server a second time during
        /// construction.
        /// </summary>
        private bool isSavingSettingsInConstructor = false;


        /// <summary>
        /// Backed by a static field, so it reports the result of the most recent constructor run
        /// and is false until an instance has been constructed.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
        /// <summary>
        /// True if UPnP is supported
        /// </summary>
        public static bool IsUPnPSupported
        {
            get
            {
                return isUPnPSupported;
            }
        }


        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
        /// <summary>
        /// Getter of UPnPDataProvider
        /// </summary> 
        public UPnPDataProvider UPnPDataProvider
        {
            get
            {
                return m_DLNAMediaServerManager.UPnPDataProvider;
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used by MEF")]
        [ImportingConstructor]
        /// <summary>
        /// Constructor of UPnPManagerViewModel
        /// </summary> 
        internal UPnPManagerViewModel(DLNAMediaServerManager dlnaMediaServerManager)
        {
            // The license limitation is read once per construction into the static field that
            // IsUPnPSupported and StartMediaServerIfEnabled share.
            isUPnPSupported = LicenseHelper.GetLimitation(
                (LicenseLimitationId)LimitationId.UPnPSupported, global::Ellemex.License.GetLimitation_Flag.NONE);

            global::DLNA.Plugin.EntryPoint.AppStartup += new EventHandler<EventArgs>(EntryPoint_AppStartup);
            global::DLNA.Plugin.EntryPoint.AppShutdown += new EventHandler<EventArgs>(EntryPoint_AppShutdown);

            Plugin.Properties.Settings.Default.SettingsSaving += new SettingsSavingEventHandler(Default_SettingsSaving);
            global::Elnolin.Plugins.DLNA.Properties.Settings.Default.PropertyChanged += new PropertyChangedEventHandler(Default_PropertyChanged);
            m_DLNAMediaServerManager = dlnaMediaServerManager;
            // Only a licensed installation tries to start at construction;
            // StartMediaServerIfEnabled still checks the license again, together with EnableServer
            // and a non-null manager.
            if (isUPnPSupported)
            {
                //start server 
                StartMediaServerIfEnabled();
            }
            // When the DLNAServerUpdateWithoutPowerDVD limitation is not granted, settings are
            // saved once here, with the guard flag raised so the saving handler returns early,
            // then lowered again.
            if (!LicenseHelper.GetLimitation(
               (LicenseLimitationId)LimitationId.DLNAServerUpdateWithoutPowerDVD, global::Ellemex.License.GetLimitation_Flag.NONE))
            {
                isSavingSettingsInConstructor = true;
                global::Elnolin.Plugins.DLNA.Properties.Settings.Default.Save();
                isSavingSettingsInConstructor = false;
            }
        }

        private void EntryPoint_AppStartup(
            object sender, EventArgs e)
        {
            try
            {
                // The one-time settings upgrade runs through UserConfigThreadWithDispatcher's
                // Invoke; once SettingsUpgraded is true and saved, later startups skip the
                // upgrade.
                UserConfigThreadWithDispatcher.Instance.Invoke(
                    delegate()
                    {
                        if (!Properties.Settings.Default.SettingsUpgraded)
                        {
                            Properties.Settings.Default.Upgrade();
                            Properties.Settings.Default.SettingsUpgraded = true;
                            Properties.Settings.Default.Save();
                        }
                    });
            }
            catch (ConfigurationErrorsException ex)
            {
                // On a configuration error, the file named by the inner
                // ConfigurationErrorsException is removed when there is one, otherwise the file
                // named by the outer exception; the error is then traced and not rethrown, so
                // startup goes on.
                UserConfigValidation.RemoveConfigFile(
                (ex.InnerException as ConfigurationErrorsException ?? ex).Filename);
                Trace.TraceError(ex.Message);
                Trace.TraceInformation(ex.ToString());
                MHStackTrace.Instance.Trace(ex);
            }
        }


        /// <summary>
        /// Implement handler for default property changed
        /// </summary> 
        private void Default_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Changes to TranscodeResolution or TranscodeType return early; any other property
            // change reruns start-or-stop. For example, changing ServerName while EnableServer is
            // true calls StartMediaServerIfEnabled, which sets the new name and calls StartServer
            // again.
            if (e.PropertyName == "TranscodeResolution" || e.PropertyName == "TranscodeType")
            {
                //the resolution or type of transcoding is changed,not need to restart server.
                return;
            }
            if (Plugin.Properties.Settings.Default.EnableServer)
            {
                StartMediaServerIfEnabled();
            }
            else
            {
                StopMediaServer();
            }
        }

        /// <summary>
        /// Makes the same decision as Default_PropertyChanged on every save, so a save can call
        /// StartServer or StopServer even when the server is already in that state.
        /// </summary>
        void Default_SettingsSaving(object sender, CancelEventArgs e)
        {
            if (isSavingSettingsInConstructor)
            {
                return;
            }

            if (Plugin.Properties.Settings.Default.EnableServer)
            {
                StartMediaServerIfEnabled();
            }
            else
            {
                StopMediaServer();
            }
        }

        private void EntryPoint_AppShutdown(
            object sender, EventArgs e)
        {
            // Shutdown goes through Dispose, so the server is stopped and the manager released
            // when the application exits.
            Dispose();
        }

        /// <summary>
        /// Start media server
        /// </summary> 
        private void StartMediaServerIfEnabled()
        {
            // All three conditions must hold: the license flag, EnableServer, and a manager that
            // Dispose has not yet cleared.
            if (isUPnPSupported && Plugin.Properties.Settings.Default.EnableServer && m_DLNAMediaServerManager != null)
            {
                // A null or empty ServerName setting falls back to the default name; the name is
                // set before StartServer is called.
                string serverName = string.IsNullOrEmpty(Elnolin.Plugins.DLNA.Properties.Settings.Default.ServerName) ? "Ellemex MediaHome" : Elnolin.Plugins.DLNA.Properties.Settings.Default.ServerName;
                m_DLNAMediaServerManager.SetServerName(serverName);
                m_DLNAMediaServerManager.StartServer();
            }
        }

        /// <summary>
        /// Stop media server
        /// </summary> 
        private void StopMediaServer()
        {
            // Unlike starting, stopping does not check the license, so a server is stopped
            // whenever EnableServer turns false.
            if (m_DLNAMediaServerManager != null)
            {
                m_DLNAMediaServerManager.StopServer();
            }
        }

        /// <summary>
        /// Refresh device list
        /// </summary> 
        public void RefreshDeviceList()
        {
            // This and the pass-through methods below do nothing once Dispose has set the manager
            // to null.
            if (m_DLNAMediaServerManager != null)
            {
                m_DLNAMediaServerManager.RefreshDeviceList();
            }
        }

        /// <summary>
        /// Reset http cache information 
        /// </summary> 
        public void ResetHttpCacheInfo()
        {
            if (m_DLNAMediaServerManager != null)
            {
                m_DLNAMediaServerManager.ResetHttpCacheInfo();
            }
        }

        /// <summary>
        /// Get device mode description by deviceId 
        /// </summary> 
        public string GetDeviceModeDescription(string deviceId)
        {
            if (m_DLNAMediaServerManager != null)
            {
                // Returns null when the manager has been released.
                return m_DLNAMediaServerManager.GetDeviceModeDescription(deviceId);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Get device protocol information  by deviceId 
        /// </summary> 
        public bool GetDeviceProtocolInfo(string deviceId)
        {
            // Short-circuits to false without calling the manager when it has been released.
            return m_DLNAMediaServerManager != null && m_DLNAMediaServerManager.GetDeviceProtocolInfo(deviceId);
        }


        /// <summary>
        /// Detect whether to call transcoder or not.
        /// </summary> 
        /// <param name="originalMetadata"> metadata ("big file in metadata, need convert it to another adaptation file") </param>
        public bool AutoDetectTranscoding(IObjectMetadata originalMetadata, MediaKind mediaKindType)
        {
            // False when the manager has been released; otherwise the manager decides from the
            // metadata and media kind.
            return m_DLNAMediaServerManager != null && m_DLNAMediaServerManager.AutoDetectTranscoding(originalMetadata, mediaKindType);
        }


        /// <summary>
        /// Determine if this device supports MP3 format file
        /// </summary>
        public bool IsSupportMP3(
            string deviceId)
        {
            return m_DLNAMediaServerManager != null && m_DLNAMediaServerManager.IsSupportMP3(deviceId);
        }


        /// <summary>
        /// Unregister Device by device id
        /// </summary>
        public void UnregisterDevice(
            string deviceId)
        {
            if (m_DLNAMediaServerManager != null)
            {
                m_DLNAMediaServerManager.UnregisterDevice(deviceId);
            }
        }


        /// <summary>
        /// remove the timer of device, called from deviceslistview
        /// </summary>
        
        public void RemoveDeviceTimer(
            string deviceId)
        {
            if (m_DLNAMediaServerManager != null)
            {
                m_DLNAMediaServerManager.RemoveDeviceTimer(deviceId);
            }
        }


        public void Dispose()
        {
            // The server is stopped before the manager is disposed; clearing the field afterwards
            // makes every later call, including a second Dispose, skip the manager.
            StopMediaServer();
            if (m_DLNAMediaServerManager != null)
            {
                m_DLNAMediaServerManager.Dispose();
                m_DLNAMediaServerManager = null;
            }
            // Removing a new delegate instance works because delegates compare equal by target and
            // method; the shutdown and both settings handlers are unsubscribed here.
            global::DLNA.Plugin.EntryPoint.AppShutdown -= new EventHandler<EventArgs>(EntryPoint_AppShutdown);

            Plugin.Properties.Settings.Default.SettingsSaving -= new SettingsSavingEventHandler(Default_SettingsSaving);
            global::Elnolin.Plugins.DLNA.Properties.Settings.Default.PropertyChanged -= new PropertyChangedEventHandler(Default_PropertyChanged);

        }

        #region IPartImportsSatisfiedNotification Members

        public void OnImportsSatisfied()
        {
        }
        #endregion
    }
}
