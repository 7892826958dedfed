/*
 * Runs a DLNA/UPnP media server through COM interfaces and exposes it to the rest of the plugin.
 * The constructor creates the data provider, a COM event queue, a timer that pumps that queue, and
 * a background MTA thread. StartServer and StopServer queue their work onto that thread one at a
 * time. The queued start builds the server, subscribes it to the queue, applies the name and
 * settings, and registers a Play-To plugin; stop and Dispose tear these down and release each COM
 * reference. Device queries, transcoding checks and settings load/save use the running server, or
 * for settings a temporary in-process one.
 */
namespace Elnolin.Plugins.DLNA.Helper
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Threading;
    using NMCoFoundationLib;
    using NMMediaServerLib;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Framework.SmmContracts.MediaLibrary;
    using Ellemex.Library.Helper;
    using MediaController.PlayTo;
    using MediaController.PlayTo.DLNA;
    using Microsoft.Win32;
    using Elnolin.Plugins.DLNA.Data;
    using Olymp.Sdk.Helper;

    /// <summary>
    /// The server application calls back through INMMSKeepAliveCallback; KeepAliveCall blocks until
    /// m_eventShutDownApplication is set, which ties that callback to the start/stop cycle.
    /// </summary>
    [Export]
    internal class DLNAMediaServerManager : IDisposable, INMMSKeepAliveCallback
    {
        /// <summary>
        /// Objects made here live until Dispose and are reused across restarts. The Timer(callback)
        /// overload leaves the timer unarmed, so PeekEvents does not run until
        /// DoStartMediaServerInner calls Change.
        /// </summary>
        public DLNAMediaServerManager()
        {
            m_upnpDataProvider = new UPnPDataProvider();

            m_eventQueue = new NMCFEventQueueClass();

            m_timerPeekEvents = new Timer(o => this.PeekEvents());
            // Subscribing to the static SystemEvents event keeps a reference to this instance;
            // Dispose(bool) removes it on both the disposing and finalizer paths.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            // Every queued start and stop runs on this one MTA thread, so the COM server objects
            // are created and released from the same thread.
            this.serverOperationThread = new BackgroundThreadWithDispatcher("DLNAMediaServerManager.ServerOperationThread", ApartmentState.MTA);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Edge cases")]
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Suspend only records that a server object existed. Resume acts only when that flag
            // is set. All other power modes are ignored.
            switch (e.Mode)
            {
                case PowerModes.Suspend:
                    {
                        if (this.m_mediaServer != null)
                        {
                            this.m_isPowerModeSuspended = true;
                        }

                        break;
                    }
                case PowerModes.Resume:
                    {
                        // Ensure restart media server after resume
                        if (this.m_isPowerModeSuspended)
                        {
                            this.m_isPowerModeSuspended = false;

                            // Get enable/disable status of media server
                            bool isMediaServerEnable = false;
                            // Asks the engine whether it is running so the server can be restarted
                            // in the same state. If the query throws, the EnableServer setting
                            // decides instead.
                            try
                            {
                                // Get Current Running Status of Media Server Engine
                                isMediaServerEnable = this.m_mediaServer.IsMediaServerRunning;
                            }
                            catch (Exception ex)
                            {
                                MHStackTrace.Instance.Trace(ex);

                                // Use setting to decide engine status
                                // Use setting to be backward compatiable.
                                if (Elnolin.Plugins.DLNA.Plugin.Properties.Settings.Default.EnableServer)
                                {
                                    isMediaServerEnable = true;
                                }
                            }

                            // Both calls only queue work. StartServer first waits for the queued
                            // stop to finish, so the restart runs after the stop.
                            this.StopServer();

                            if (isMediaServerEnable)
                            {
                                this.StartServer();
                            }
                        }

                        break;
                    }
                default:
                    break;
            }
        }

        ~DLNAMediaServerManager()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Returns the provider created in the constructor, under m_lockObj; after Dispose it is
        /// null.
        /// </summary>
        public UPnPDataProvider UPnPDataProvider
        {
            get
            {
                lock (this.m_lockObj)
                {
                    return this.m_upnpDataProvider;
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Edge cases")]
        private void PeekEvents()
        {
            if (this.m_eventQueue != null)
            {
                try
                {
                    while (this.m_eventQueue.HasEvents())
                    {
                        this.m_eventQueue.PeekEvent();
                    }
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }

            // Dispose nulls the timer under this same lock, so a callback that finishes after
            // disposal sees null and does not call Change on a disposed timer.
            lock (this.m_lockTimer)
            {
                if (this.m_timerPeekEvents != null)
                {
                    this.m_timerPeekEvents.Change(this.m_timerPeekEventsPeriod, TimeSpan.FromMilliseconds(Timeout.Infinite));
                }
            }
        }

        #region INMMSKeepAliveCallback Members

        /// <summary>
        /// Blocks the server's calling thread until m_eventShutDownApplication is signalled by
        /// DoStopServerInner or Dispose. DoStartMediaServerInner resets the event before
        /// InitApplication, so each new server blocks again.
        /// </summary>
        void INMMSKeepAliveCallback.KeepAliveCall()
        {
            this.m_eventShutDownApplication.WaitOne();
        }

        #endregion

        /// <summary>
        /// Stores the name so the next start applies it (see DoStartMediaServerInner). If a server
        /// exists, it also pushes and applies the name at once. Server errors are traced, not
        /// thrown.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Edge cases")]
        public void SetServerName(string newServerName)
        {
            lock (m_lockObj)
            {
                m_serverName = newServerName;
                if (this.m_mediaServer != null)
                {
                    try
                    {
                        this.m_mediaServer.SetServerName(newServerName);
                        this.m_mediaServer.ApplySettings();
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Waits synchronously for the previously queued start or stop to complete, then queues a
        /// new start and returns without waiting for it. At most one operation is pending, and
        /// Dispose waits for it.
        /// </summary>
        public void StartServer()
        {
            if (this.m_pendingDispatcherOperation != null)
            {
                this.m_pendingDispatcherOperation.Wait();
            }

            this.m_pendingDispatcherOperation = serverOperationThread.BeginInvoke(DoStartMediaServer);
        }

        private void DoStartMediaServer()
        {
            this.DoStartMediaServerInner();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "The media server is already start.")]
        private void DoStartMediaServerInner()
        {
            // Holding m_lockObj for the whole start keeps SetServerName, container-change reports
            // and ExecuteServerInteraction from using a half-built server.
            lock (this.m_lockObj)
            {
                bool mediaServerRunning = false;
                // A running server makes the call a no-op. A missing server, or a status query
                // that throws, counts as not running.
                try
                {
                    if (this.m_mediaServer != null)
                    {
                        mediaServerRunning = this.m_mediaServer.IsMediaServerRunning;
                    }
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }

                if (!mediaServerRunning)
                {
                    // Releases any earlier plugin, server, application and subscription before new
                    // ones are made. Stopping also sets m_eventShutDownApplication, so the Reset
                    // must follow it; otherwise KeepAliveCall would return at once for the new
                    // server.
                    this.DoStopServerInner();

                    this.m_eventShutDownApplication.Reset();

                    try
                    {
                        string deviceCachePath = DefaultSettings.BaseDirectoryForAppData;

                        // Arms the one-shot pump so queued server events begin draining one period
                        // (1 s) later.
                        this.m_timerPeekEvents.Change(this.m_timerPeekEventsPeriod, TimeSpan.FromMilliseconds(Timeout.Infinite));

                        IPlayToPlugin dlnaPlugin;

                        // The init object is used only to obtain the application. It is released
                        // right after. This instance is passed as the keep-alive callback, along
                        // with the shared event queue.
                        INMMSInitApplication initApplication = new NMMSInitApplicationClass();
                        this.m_mediaServerApplication = initApplication.InitApplication(this, this.m_eventQueue, null);
                        if (Marshal.IsComObject(initApplication)) Marshal.ReleaseComObject(initApplication);

                        // DoStopServerInner detaches this handler, and every start runs
                        // DoStopServerInner first, so the handler is attached at most once at a
                        // time.
                        this.m_upnpDataProvider.ContainerChangedEventHandler += this.upnpDataProvider_ContainerChangedEventHandler;
                        // The provider is wrapped for COM. The current process id and the app-data
                        // directory, used as the device cache path, go with it.
                        this.m_mediaServer = this.m_mediaServerApplication.Connect(new UPnPDataProviderCOMWrapper(this.m_upnpDataProvider), (uint)(System.Diagnostics.Process.GetCurrentProcess().Id), deviceCachePath);

                        // Register for event notifications
                        this.m_eventSubscription = this.m_mediaServer.SubscribeForEvents(this.m_eventQueue, null);

                        // Applied before StartMediaServer so the server starts under the name last
                        // given to SetServerName, even if that call came while stopped.
                        this.m_mediaServer.SetServerName(this.m_serverName);
                        this.m_mediaServer.ApplySettings();
                        
                        // CORS is switched on only when the IsSupportChromecast setting is true,
                        // and before the server starts.
                        if( Elnolin.Plugins.DLNA.Properties.Settings.Default.IsSupportChromecast )
                            this.m_mediaServer.SetSupportCORS();

                        this.m_mediaServer.StartMediaServer();

                        // The Play-To plugin is built from the provider and the live server. A
                        // null result leaves m_dlnaPlayToPlugin null, because CleanupDlnaPlugin
                        // already cleared it in the stop above.
                        dlnaPlugin = DLNAPlayToPluginFactory.CreateDLNAPlayToPlugin(this.m_upnpDataProvider, this.m_mediaServer);
                        if (dlnaPlugin != null)
                        {
                            this.m_dlnaPlayToPlugin = new PlayToInterfaceWrapperIPlayToPlugin(dlnaPlugin);
                        }

                        if (this.m_dlnaPlayToPlugin != null)
                        {
                            PlayToPluginRegistry.GetInstance().AddPlugin(this.m_dlnaPlayToPlugin);
                        }

                        // The registry is handed to PlayToModel even when no plugin was added.
                        // DoStopServerInner removes it again.
                        PlayToModel.Instance.SetPluginRegistry(PlayToPluginRegistry.GetInstance());

                        System.Diagnostics.Trace.TraceInformation("UPnP media server started succeed!");
                    }
                    catch (Exception ex)
                    {
                        // A failure part-way leaves the objects created so far in their fields;
                        // the next start or stop releases them through DoStopServerInner.
                        MHStackTrace.Instance.Trace(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Same queuing rule as StartServer: wait for the previous operation, then queue the stop
        /// and return.
        /// </summary>
        public void StopServer()
        {
            if (this.m_pendingDispatcherOperation != null)
            {
                this.m_pendingDispatcherOperation.Wait();
            }

            this.m_pendingDispatcherOperation = serverOperationThread.BeginInvoke(DoStopServer);
        }

        private void DoStopServer()
        {
            this.DoStopServerInner();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "To be robust.")]
        private void DoStopServerInner()
        {
            // The Play-To registry is detached from PlayToModel before m_lockObj is taken.
            PlayToModel.Instance.RemoveRegistry();

            lock (m_lockObj)
            {
                // The plugin is removed while the server it was built on is still alive.
                CleanupDlnaPlugin();

                if (this.m_mediaServer != null)
                {
                    try
                    {
                        this.m_mediaServer.StopMediaServer();
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                    }
                }

                // The reference is released and cleared even if StopMediaServer threw.
                if (this.m_mediaServer != null)
                {
                    if (Marshal.IsComObject(this.m_mediaServer)) Marshal.ReleaseComObject(this.m_mediaServer);
                    this.m_mediaServer = null;
                }

                // Releases any thread blocked in KeepAliveCall.
                if (this.m_eventShutDownApplication != null)
                {
                    this.m_eventShutDownApplication.Set();
                }

                if (this.m_mediaServerApplication != null)
                {
                    if (Marshal.IsComObject(this.m_mediaServerApplication)) Marshal.ReleaseComObject(this.m_mediaServerApplication);
                    this.m_mediaServerApplication = null;
                }

                if (this.m_upnpDataProvider != null)
                {
                    this.m_upnpDataProvider.ContainerChangedEventHandler -= this.upnpDataProvider_ContainerChangedEventHandler;
                }

                // A failing Unsubscribe is traced, and the subscription is still released and
                // cleared.
                if (this.m_eventSubscription != null)
                {
                    try
                    {
                        this.m_eventSubscription.Unsubscribe();
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                    }
                    if (Marshal.IsComObject(this.m_eventSubscription)) Marshal.ReleaseComObject(this.m_eventSubscription);
                    this.m_eventSubscription = null;
                }
            }
        }

        /// <summary>
        /// Removes the plugin from the registry, disconnects the inner object if the plugin is a
        /// wrapper, and disposes it if it is disposable. Clearing the field makes a second call,
        /// such as Dispose after a stop, do nothing.
        /// </summary>
        private void CleanupDlnaPlugin()
        {
            if (this.m_dlnaPlayToPlugin != null)
            {
                PlayToPluginRegistry.GetInstance().RemovePlugin(this.m_dlnaPlayToPlugin);

                var wrapperInterface = this.m_dlnaPlayToPlugin as IPlayToInterfaceWrapper;
                if (wrapperInterface != null)
                {
                    wrapperInterface.DisconnectAndDisposeInnerObject();
                }

                var disposableInterface = this.m_dlnaPlayToPlugin as IDisposable;
                if (disposableInterface != null)
                {
                    disposableInterface.Dispose();
                }

                this.m_dlnaPlayToPlugin = null;
            }
        }

        /// <summary>
        /// Passes through to the server. It does nothing when no server exists, and errors are
        /// traced.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "To disconnect.")]
        public void ResetHttpCacheInfo()
        {
            if (this.m_mediaServer != null)
            {
                try
                {
                    this.m_mediaServer.ResetHttpCacheInfo();
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }
        }

        /// <summary>
        /// Same pattern: forwarded only while a server exists, with errors traced.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Third part code.")]
        public void RefreshDeviceList()
        {
            if (this.m_mediaServer != null)
            {
                try
                {
                    this.m_mediaServer.RefreshDeviceList();
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }
        }

        /// <summary>
        /// Looks for the first discovered device whose id equals deviceId and that is online, and
        /// returns its ModelDescription. The result is an empty string when there is no server, no
        /// match, or a failure. Both COM objects are released after the try whatever happened.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "To disconnect.")]
        public string GetDeviceModeDescription(string deviceId)
        {
            string modelDescription = "";
            if (this.m_mediaServer != null)
            {
                INMMSClientDeviceList deviceList = null;
                INMMSClientDevice targetDevice = null;

                try
                {
                    deviceList = this.m_mediaServer.GetDiscoveredClientDevices();
                    // OfType yields only elements of the COM list that are INMMSClientDevice. An
                    // offline device with the same id is skipped.
                    targetDevice = deviceList.OfType<INMMSClientDevice>().FirstOrDefault(item => (item.DeviceId == deviceId && item.IsOnline));

                    if (targetDevice != null)
                    {
                        modelDescription = targetDevice.ModelDescription;
                    }
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }

                if (targetDevice != null)
                {
                    if (Marshal.IsComObject(targetDevice)) Marshal.ReleaseComObject(targetDevice);
                    targetDevice = null;
                }

                if (deviceList != null)
                {
                    if (Marshal.IsComObject(deviceList)) Marshal.ReleaseComObject(deviceList);
                    deviceList = null;
                }
            }
            return modelDescription;
        }

        /// <summary>
        /// Returns true only when an online device with this id answers with a non-null sink
        /// protocol string. That string is parsed into m_protocolInfos for IsFoundProtocol. Null or
        /// empty ids, no server, no match, no controller, a null string and exceptions all give
        /// false, and they leave m_curDeviceId and m_protocolInfos unchanged.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "For open connection")]
        public bool GetDeviceProtocolInfo(string deviceId)
        {
            if (String.IsNullOrEmpty(deviceId))
                return false;

            // The id of the device that last answered, compared case-insensitively, returns true
            // without asking the device again and keeps the current m_protocolInfos. The device
            // lookup below compares ids with ==, which is case-sensitive.
            if (String.Compare(m_curDeviceId, deviceId, StringComparison.OrdinalIgnoreCase) == 0 ) {
                return true;
            }

            string deviceProtocolInfoStr = "";

            bool result = false;
            if (this.m_mediaServer != null)
            {
                INMMSClientDeviceList deviceList = null;
                INMMSClientDevice targetDevice = null;
                INMUPnPMediaController mediaController = null;

                try
                {
                    deviceList = this.m_mediaServer.GetDiscoveredClientDevices();
                    targetDevice = deviceList.OfType<INMMSClientDevice>().FirstOrDefault(item => (item.DeviceId == deviceId && item.IsOnline));

                    if (targetDevice != null)
                    {
                        mediaController = targetDevice.GetMediaController();

                        if (mediaController != null)
                        {
                            deviceProtocolInfoStr = mediaController.GetSinkProtocolInfo();

                            if (deviceProtocolInfoStr != null)
                            {
                                result = true;
                                m_curDeviceId = deviceId;

                                // [attribute]:[attribute]:**mime/type**:[additional info],...  Parse the protocolInfo
                                string[] deviceProtocolInfoStrArray = deviceProtocolInfoStr.Split(',');
                                // Select is lazy, so DLNAProtocolInfo objects are rebuilt from the
                                // split array on each enumeration in IsFoundProtocol. For example,
                                // "http-get:*:audio/mpeg:DLNA.ORG_PN=MP3,http-get:*:video/mp4:*"
                                // gives two entries.
                                this.m_protocolInfos = deviceProtocolInfoStrArray.Select(s => new DLNAProtocolInfo(s));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }

                // Released in reverse order of acquisition: controller, then device, then list.
                if (mediaController != null)
                {
                    if (Marshal.IsComObject(mediaController)) Marshal.ReleaseComObject(mediaController);
                    mediaController = null;
                }

                if (targetDevice != null)
                {
                    if (Marshal.IsComObject(targetDevice)) Marshal.ReleaseComObject(targetDevice);
                    targetDevice = null;
                }

                if (deviceList != null)
                {
                    if (Marshal.IsComObject(deviceList)) Marshal.ReleaseComObject(deviceList);
                    deviceList = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Wraps IsNeedTranscodeFile so that any exception it throws turns into true, meaning the
        /// item is transcoded.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "For open connection")]
        public bool AutoDetectTranscoding(IObjectMetadata originalMetadata, MediaKind mediaKindType)
        {
            bool needTranscode = false;

            try
            {
                needTranscode = this.IsNeedTranscodeFile(originalMetadata, mediaKindType);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                needTranscode = true;
            }

            return needTranscode;
        }

        /// <summary>
        /// Case-insensitive substring test against each cached entry. mimeType must be contained in
        /// the entry's MIME type. If additionalInfo is non-empty, it must also be contained in the
        /// entry's additional info; an empty value means the MIME type alone decides. Entries
        /// without a MIME type are skipped. Returns false for an empty mimeType or when no protocol
        /// info has been fetched.
        /// </summary>
        private bool IsFoundProtocol(string mimeType, string addtionalInfo)
        {
            bool found = false;

            if (string.IsNullOrEmpty(mimeType))
                return false;

            if ( this.m_protocolInfos == null)
                return false;

            foreach (DLNAProtocolInfo item in this.m_protocolInfos)
            {
                if (!string.IsNullOrEmpty(item.MimeType))
                {

                    string mimeTypeInInfo = item.MimeType.ToUpperInvariant();
                    string addtionalInfoInInfo = item.AdditionalInfo.ToUpperInvariant();

                    if (string.IsNullOrEmpty(addtionalInfo))
                    {
                        // Contains, not equality, so "IMAGE/JPEG" also matches an entry whose MIME
                        // type only includes that text.
                        if (mimeTypeInInfo.Contains(mimeType.ToUpperInvariant()))
                        {
                            found = true;
                            break;
                        }
                    }
                    else
                    {
                        if (mimeTypeInInfo.Contains(mimeType.ToUpperInvariant())
                            && addtionalInfoInInfo.Contains(addtionalInfo.ToUpperInvariant()))
                        {
                            found = true;
                            break;
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Null metadata gives false. A JPEG is checked against a size ladder; any other image is
        /// transcoded unless its MIME type is in the cached list. The JPEG test is a case-sensitive
        /// match on lower-case "image/jpeg" or "image/jpg".
        /// </summary>
        private bool IsNeedTranscodePhoto(IObjectMetadata originalMetadata)
        {
            bool needTranscode = false;

            //If the media is JPEG and 4096 pixels arround, or 2048 pixels
            //arround, or 1024 pixels arround, or 640 pixels arround, don’t transcode.
            //Else transcode it to JPEG and 4096/2048/1024/640 pixels
            int imageWidth = 4096;
            // Without a Dimension property on stream 0 the image is treated as 4096x4096. It then
            // passes the first test but is kept only if the device lists JPEG_LRG, since 4096
            // exceeds 1024.
            int imageHeight = 4096;

            if (originalMetadata != null)
            {
                string image_type = string.Empty;
                object image_type_obj = originalMetadata.GeneralMetadata.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType));
                if (image_type_obj != null)
                {
                    image_type = (string)image_type_obj;
                }

                if (image_type.Contains("image/jpeg") || image_type.Contains("image/jpg"))
                {
                    IPropertyContainer streamMetada = originalMetadata.GetStreamMetadata(0);
                    IPropertyKey dimensionKey = PropertyKeyFactory.Create(PredefinedPropertyKey.Dimension);
                    if (streamMetada.HasProperty(dimensionKey))
                    {
                        Dimension dimension = streamMetada.GetDimension(dimensionKey);
                        imageWidth = dimension.Width;
                        imageHeight = dimension.Height;
                    }

                    // Each step allows the next smaller profile. For example, an 800x600 JPEG is
                    // kept when the device lists JPEG_MED, because it is not over 1024x768. With
                    // only JPEG_SM it is transcoded, because 800 > 640. A 600x400 image with no
                    // matching profile ends in the final else and is transcoded.
                    if (imageWidth > 4096 || imageHeight > 4096)
                    {
                        needTranscode = true;
                    }
                    else if (this.IsFoundProtocol("IMAGE/JPEG", "DLNA.ORG_PN=JPEG_LRG"))
                    {
                        needTranscode = false;
                    }
                    else if (imageWidth > 1024 || imageHeight > 768)
                    {
                        needTranscode = true;
                    }
                    else if (this.IsFoundProtocol("IMAGE/JPEG", "DLNA.ORG_PN=JPEG_MED"))
                    {
                        needTranscode = false;
                    }
                    else if (imageWidth > 640 || imageHeight > 480)
                    {
                        needTranscode = true;
                    }
                    else if (this.IsFoundProtocol("IMAGE/JPEG", "DLNA.ORG_PN=JPEG_SM"))
                    {
                        needTranscode = false;
                    }
                    else
                    {
                        needTranscode = true;
                    }
                }
                else
                {
                    // A missing MIME type leaves image_type empty, IsFoundProtocol then returns
                    // false, and the image is transcoded.
                    needTranscode = !this.IsFoundProtocol(image_type, "");
                }
            }

            return needTranscode;
        }

        /// <summary>
        /// Null metadata gives false. Otherwise the video is transcoded unless its MIME type
        /// appears in the cached sink list; a missing MIME type means transcoding.
        /// </summary>
        private bool IsNeedTranscodeVideo(IObjectMetadata originalMetadata)
        {
            bool needTranscode = false;

            if (originalMetadata != null)
            {
                string video_type = string.Empty;
                object video_type_obj = originalMetadata.GeneralMetadata.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType));
                if (video_type_obj != null)
                {
                    video_type = (string)video_type_obj;
                }

                needTranscode = !this.IsFoundProtocol(video_type,"");
            }

            return needTranscode;
        }

        /// <summary>
        /// Same rule as video: transcode unless the MIME type is found in the cached list.
        /// </summary>
        private bool IsNeedTranscodeMusic(IObjectMetadata originalMetadata)
        {
            bool needTranscode = false;

            if (originalMetadata != null)
            {
                string music_type = string.Empty;
                object music_type_obj = originalMetadata.GeneralMetadata.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType));
                if (music_type_obj != null)
                {
                    music_type = (string)music_type_obj;
                }

                needTranscode = !this.IsFoundProtocol(music_type,"");
            }

            return needTranscode;
        }

        /// <summary>
        /// Dispatches by media kind; other kinds give false. The checks use m_protocolInfos from
        /// the last successful GetDeviceProtocolInfo. With no list cached, every non-null picture,
        /// music or video item needs transcoding, because each path ends in true.
        /// </summary>
        public bool IsNeedTranscodeFile(IObjectMetadata originalMetadata, MediaKind mediaKindType)
        {
            bool needTranscode = false;

            switch (mediaKindType)
            {
                case MediaKind.Picture:
                    needTranscode = this.IsNeedTranscodePhoto(originalMetadata);
                    break;
                case MediaKind.Music:
                    needTranscode = this.IsNeedTranscodeMusic(originalMetadata);
                    break;
                case MediaKind.Video:
                    needTranscode = this.IsNeedTranscodeVideo(originalMetadata);
                    break;
                default:
                    break;
            }

            return needTranscode;
        }

        /// <summary>
        /// Queries the device's sink protocol info afresh and returns true if any entry's MIME type
        /// contains AUDIO/MPEG and its additional info contains DLNA.ORG_PN=MP3. It neither reads
        /// nor updates m_protocolInfos or m_curDeviceId. Failures are traced and give false.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Third party code.")]
        public bool IsSupportMP3(string deviceId)
        {
            string deviceProtocolInfoStr = "";
            bool result = false;

            if (this.m_mediaServer != null)
            {
                INMMSClientDeviceList deviceList = null;
                INMMSClientDevice targetDevice = null;
                INMUPnPMediaController mediaController = null;

                try
                {
                    deviceList = this.m_mediaServer.GetDiscoveredClientDevices();
                    targetDevice = deviceList.OfType<INMMSClientDevice>().FirstOrDefault(item => (item.DeviceId == deviceId && item.IsOnline));

                    if (targetDevice != null)
                    {
                        mediaController = targetDevice.GetMediaController();

                        if (mediaController != null)
                        {
                            deviceProtocolInfoStr = mediaController.GetSinkProtocolInfo();

                            if (deviceProtocolInfoStr != null)
                            {
                                // [attribute]:[attribute]:**mime/type**:[additional info],...  Parse the protocolInfo
                                string[] deviceProtocolInfoStrArray = deviceProtocolInfoStr.Split(',');
                                var protocolInfos = deviceProtocolInfoStrArray.Select(s => new DLNAProtocolInfo(s));
                                foreach (var protocolInfo in protocolInfos)
                                {
                                    if (!string.IsNullOrEmpty(protocolInfo.MimeType))
                                    {

                                        string mimeInProtocolInfo = protocolInfo.MimeType.ToUpperInvariant();
                                        string addtionalInfoInProtocolInfo = protocolInfo.AdditionalInfo.ToUpperInvariant();

                                        if (mimeInProtocolInfo.Contains("AUDIO/MPEG")
                                             && addtionalInfoInProtocolInfo.Contains("DLNA.ORG_PN=MP3"))
                                        {
                                            result = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }

                if (mediaController != null)
                {
                    if (Marshal.IsComObject(mediaController)) Marshal.ReleaseComObject(mediaController);
                    mediaController = null;
                }

                if (targetDevice != null)
                {
                    if (Marshal.IsComObject(targetDevice)) Marshal.ReleaseComObject(targetDevice);
                    targetDevice = null;
                }

                if (deviceList != null)
                {
                    if (Marshal.IsComObject(deviceList)) Marshal.ReleaseComObject(deviceList);
                    deviceList = null;
                }
            }
            return result;
        }

        /// <summary>
        /// 在识别设备时，有可能会遇到具体设备的兼容性问题，这时我们需要
        /// 无效掉某个具体设备ID，这样在下次请求该ID时，得到的该ID的协议类型
        /// 是空
        /// </summary>
        /// <param name="deviceId"></param>
        public void UnregisterDevice(string deviceId)
        {
            // Ignored when no server exists or the id is empty. Exceptions from the server are not
            // caught here and reach the caller.
            if (this.m_mediaServer != null && !deviceId.IsNullOrEmpty())
            {
                this.m_mediaServer.UnRegisterDevice(deviceId);
            }
        }

        /// <summary>
        /// Forwarded only while a server exists; the id is not checked, and exceptions reach the
        /// caller.
        /// </summary>
        public void RemoveDeviceTimer(string deviceId)
        {
            if (this.m_mediaServer != null)
            {
                this.m_mediaServer.RemoveDeviceTimer(deviceId);
            }
        }

        /// <summary>
        /// Returns at once. The report is queued to a pool thread, where it takes m_lockObj and is
        /// dropped if the server has been stopped by then. Each changed URI is passed on as its
        /// absolute URI string.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Edge cases")]
        private void upnpDataProvider_ContainerChangedEventHandler(object sender, ContainerChangedEventArgs args)
        {
            SimpleTaskThreadPool.QueueUserWorkItem("DLNAMediaServerManager.ReportFileChangedEvent", () =>
            {
                lock (this.m_lockObj)
                {
                    if (this.m_mediaServer != null)
                    {
                        try
                        {
                            this.m_mediaServer.GetDidlObjectManager().RaiseContainerChangedEvent(args.ChangedUris.Select(uri => uri.AbsoluteUri));
                        }
                        catch (Exception ex)
                        {
                            MHStackTrace.Instance.Trace(ex);
                        }
                    }
                }
            });
        }

        // Public implementation of Dispose pattern callable by consumers. 
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern. 
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Edge cases")]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.m_pendingDispatcherOperation != null)
                {
                    this.m_pendingDispatcherOperation.Wait();
                }
                this.m_pendingDispatcherOperation = null;

                // Called directly rather than queued, so the stop is complete before the timer and
                // queue are torn down.
                this.DoStopServer();

                if (this.m_timerPeekEvents != null)
                {
                    // Timer.Dispose(WaitHandle) signals the handle once running callbacks finish.
                    // The wait happens outside m_lockTimer because PeekEvents takes that lock at
                    // its end, and waiting inside would block it.
                    AutoResetEvent wait = new AutoResetEvent(false);
                    lock (this.m_lockTimer)
                    {
                        m_timerPeekEvents.Dispose(wait);
                        this.m_timerPeekEvents = null;
                    }

                    wait.WaitOne();
                    wait.Dispose();

                    wait = null;
                }

                if (m_upnpDataProvider != null)
                {
                    m_upnpDataProvider.Dispose();
                    m_upnpDataProvider = null;
                }

                // Release any interop objects
                if (this.m_eventShutDownApplication != null)
                {
                    // Set before Dispose so any thread still blocked in KeepAliveCall is released.
                    this.m_eventShutDownApplication.Set();
                    this.m_eventShutDownApplication.Dispose();
                    this.m_eventShutDownApplication = null;
                }

                CleanupDlnaPlugin();
            }

            // Runs on both paths, so the static event no longer refers to this instance.
            SystemEvents.PowerModeChanged -= this.SystemEvents_PowerModeChanged;

            if (this.m_mediaServer != null)
            {
                try
                {
                    this.m_mediaServer.StopMediaServer();
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }

            if (this.m_mediaServer != null)
            {
                if (Marshal.IsComObject(this.m_mediaServer)) Marshal.ReleaseComObject(this.m_mediaServer);
                this.m_mediaServer = null;
            }

            if (this.m_mediaServerApplication != null)
            {
                if (Marshal.IsComObject(this.m_mediaServerApplication)) Marshal.ReleaseComObject(this.m_mediaServerApplication);
                this.m_mediaServerApplication = null;
            }

            if (this.m_eventSubscription != null)
            {
                try
                {
                    this.m_eventSubscription.Unsubscribe();
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
                if (Marshal.IsComObject(this.m_eventSubscription)) Marshal.ReleaseComObject(this.m_eventSubscription);
                this.m_eventSubscription = null;
            }

            // The event queue is released only here, not on stop, because it is created once and
            // shared by every restart.
            if (this.m_eventQueue != null)
            {
                if (Marshal.IsComObject(this.m_eventQueue)) Marshal.ReleaseComObject(this.m_eventQueue);
                this.m_eventQueue = null;
            }
            
            // Closes the operation thread last, after all queued work has been waited for.
            if ( serverOperationThread != null )
            {
                serverOperationThread.Close();
                serverOperationThread = null;
            }
        }

        /// <summary>
        /// Returns a new settings object filled from the server. If the interaction fails, the
        /// failure is only traced, and the object comes back as constructed.
        /// </summary>
        public AdvancedMediaServerSettings LoadFromServer()
        {
            var advSettings = new AdvancedMediaServerSettings();

            Action<INMMediaServer> serverInteraction = server =>
            {
                advSettings.LoadFromServer(server);
            };

            this.ExecuteServerInteraction(serverInteraction);

            return advSettings;
        }

        /// <summary>
        /// Writes the settings through the running server, or through a temporary one when stopped;
        /// errors are traced, not thrown.
        /// </summary>
        public void SaveToServer(AdvancedMediaServerSettings settings)
        {
            Action<INMMediaServer> serverInteraction = server =>
            {
                settings.SaveToServer(server);
            };

            this.ExecuteServerInteraction(serverInteraction);
        }

        /// <summary>
        /// Runs the action under m_lockObj against the running server. When none exists, it creates
        /// a temporary in-process application and server, connected with NullDLNADatasProvider,
        /// process id 0 and the app-data directory, and never starts it. Only those temporary
        /// objects are released in finally; the running instance is left as is.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "For open connection")]
        private void ExecuteServerInteraction(Action<INMMediaServer> serverInteraction)
        {
            lock (this.m_lockObj)
            {
                //Get the media server or initialize a inprocess media server
                bool releaseRequired = false;
                INMMediaServer mediaServer = this.m_mediaServer; // current running instance
                INMMSApplication mediaServerApplication = null;

                try
                {
                    //If the server is not running, temporarirly start the server as an InProcMediaServer.
                    if (mediaServer == null)
                    {
                        // Not very intuitive, but the NMMSInitApplicationInProcClass is a co-class.  
                        // It implements both INMMSInitApplication (for collaboration with the media server host app)
                        // and INMMSApplication (for collaboration with the media server object, after the latter has been 
                        // created by the former)
                        NMMSInitApplicationInProcClass iApp = new NMMSInitApplicationInProcClass();
                        mediaServerApplication = ((INMMSInitApplication)iApp).InitApplication(null, null, null);
                        if (Marshal.IsComObject(iApp)) Marshal.ReleaseComObject(iApp);

                        // So, in this case, where the host app is "simulated", this empty init app actually only  
                        // will return the stock in-proc instance of the INMMSApplication, and thus we do the 
                        // connect on this one.
                        mediaServer = mediaServerApplication.Connect(new NullDLNADatasProvider(), 0, DefaultSettings.BaseDirectoryForAppData);
                        // Marks the server as owned here so the finally block releases it.
                        // m_mediaServer itself is never released by this method.
                        releaseRequired = true;
                    }

                    //Use the mediaServer instance set current setting
                    if (mediaServer != null)
                    {
                        serverInteraction(mediaServer);
                    }
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
                finally
                {
                    //If in proc media server is created, release it.
                    if (releaseRequired && (mediaServer != null))
                    {
                        if (Marshal.IsComObject(mediaServer)) Marshal.ReleaseComObject(mediaServer);
                        mediaServer = null;
                    }

                    if (mediaServerApplication != null)
                    {
                        if (Marshal.IsComObject(mediaServerApplication)) Marshal.ReleaseComObject(mediaServerApplication);
                        mediaServerApplication = null;
                    }
                }
            }
        }

        /// <summary>
        /// Set by DoStartMediaServerInner and cleared by CleanupDlnaPlugin.
        /// </summary>
        private IPlayToPlugin m_dlnaPlayToPlugin;
        /// <summary>
        /// The last queued start or stop. It is waited on before the next one is queued, and in
        /// Dispose.
        /// </summary>
        private DispatcherOperation m_pendingDispatcherOperation;

        private UPnPDataProvider m_upnpDataProvider;
        /// <summary>
        /// Guards the server, application, subscription and server name across the operation
        /// thread, callers and pool threads.
        /// </summary>
        private object m_lockObj = new object();
        private BackgroundThreadWithDispatcher serverOperationThread;

        private INMCFEventSubscription m_eventSubscription;
        /// <summary>
        /// Created once in the constructor and passed to InitApplication and SubscribeForEvents;
        /// PeekEvents drains it.
        /// </summary>
        private INMCFEventQueue m_eventQueue;
        private INMMSApplication m_mediaServerApplication;
        private INMMediaServer m_mediaServer;
        private System.Threading.Timer m_timerPeekEvents;
        /// <summary>
        /// Delay between the end of one drain and the start of the next.
        /// </summary>
        private TimeSpan m_timerPeekEventsPeriod = TimeSpan.FromSeconds(1);
        private object m_lockTimer = new object();
        /// <summary>
        /// Set on Suspend only if a server object existed, and cleared on Resume when the restart
        /// is queued.
        /// </summary>
        private bool m_isPowerModeSuspended = false;

        /// <summary>
        /// The parsed sink protocol list of the device in m_curDeviceId. It stays null until the
        /// first successful GetDeviceProtocolInfo.
        /// </summary>
        private IEnumerable<DLNAProtocolInfo> m_protocolInfos = null;

        #region STOP server

        private string m_serverName = string.Empty;
        /// <summary>
        /// Unsignalled while a server runs, so KeepAliveCall blocks. It is reset on start and set
        /// on stop and Dispose.
        /// </summary>
        private ManualResetEvent m_eventShutDownApplication = new ManualResetEvent(false);

        #endregion

        /// <summary>
        /// Empty means nothing is cached. Since GetDeviceProtocolInfo rejects empty ids, this
        /// initial value never matches.
        /// </summary>
        private string m_curDeviceId = "";

    }
}
