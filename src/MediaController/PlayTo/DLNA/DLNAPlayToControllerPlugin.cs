/*
 * Watches a media server for changes to its client device list and exposes the allowed devices as
 * play-to devices. The constructor subscribes an event queue to the server and starts a one-shot
 * timer. Each tick drains the queue in ProcessPendingEvents, raises DevicesChanged once if a
 * device-list event was seen, and re-arms the timer. Dispose stops the timer, waits for a running
 * tick, then unsubscribes and releases the COM queue and subscription; the device queries then
 * return null.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Library.Helper;
using NMCoFoundationLib;
using NMMediaServerLib;
using Elnolin.Plugins.DLNA.Data;
using Elnolin.Plugins.DLNA.Resources;

namespace MediaController.PlayTo.DLNA
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    internal sealed class DLNAPlayToControllerPlugin : IPlayToPlugin, INMCFEventContext, IDisposable
    {
        /// <summary>
        /// Returns null rather than throwing when either dependency is missing.
        /// </summary>
        public static DLNAPlayToControllerPlugin CreateDLNAPlayToControllerPlugin(UPnPDataProvider dataProvider, INMMediaServer mediaServer)
        {
            if (dataProvider == null || mediaServer == null)
            {
                return null;
            }
            return new DLNAPlayToControllerPlugin(dataProvider, mediaServer);
        }

        private INMMediaServer m_mediaServer = null;
        private INMCFEventQueue m_eventQueue = null;
        private INMCFEventSubscription m_eventSubscription = null;
        /// <summary>
        /// Delay between polls of the event queue; the timer is restarted with this value after
        /// each tick.
        /// </summary>
        private TimeSpan m_timerPeekEventsPeriod = TimeSpan.FromMilliseconds(500);
        private Timer m_timerPeekEvents = null;
        /// <summary>
        /// Guards m_timerPeekEvents so that a tick cannot re-arm the timer while Dispose is
        /// clearing it.
        /// </summary>
        private object m_lockTimer = new object();
        private UPnPDataProvider m_dataProvider = null;

        private object m_lockEvents = new object();
        private event EventHandler m_devicesChangedEvent;

        private DLNAPlayToControllerPlugin(UPnPDataProvider dataProvider, INMMediaServer mediaServer)
        {
            m_dataProvider = dataProvider;
            m_mediaServer = mediaServer;

            // Create event queue and subscribe for events
            m_eventQueue = new NMCFEventQueueClass();
            m_eventSubscription = m_mediaServer.SubscribeForEvents(m_eventQueue, this);

            // Start timer to peek events from queue
            m_timerPeekEvents = new Timer(
                (o) =>
                {
                    ProcessPendingEvents();
                },
                null,
                m_timerPeekEventsPeriod,
                TimeSpan.FromMilliseconds(-1));
        }

        #region Dispose pattern

        ~DLNAPlayToControllerPlugin()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); // Unmanaged resources released - no need for finalizer
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose managed resources
                if (m_timerPeekEvents != null)
                {
                    // Timer.Dispose(WaitHandle) signals the handle once queued callbacks have
                    // completed. The field is nulled inside the lock, so a running tick sees null
                    // and does not re-arm. The wait happens outside the lock because that tick
                    // needs the lock to finish; waiting inside it would block both.
                    ManualResetEvent waitHandle = new ManualResetEvent(false);
                    lock (m_lockTimer)
                    {
                        m_timerPeekEvents.Dispose(waitHandle);
                        m_timerPeekEvents = null;
                    }
                    waitHandle.WaitOne();
                    waitHandle.Dispose();
                    waitHandle = null;
                }
            }

            // Dispose unmanaged resources
            if (m_eventSubscription != null)
            {
                // The finalizer path also reaches here. Unsubscribe errors are ignored so that the
                // COM references are still released.
                try
                {
                    m_eventSubscription.Unsubscribe();
                }
                catch (Exception)
                {
                }
                if (Marshal.IsComObject(m_eventSubscription)) Marshal.ReleaseComObject(m_eventSubscription);
                m_eventSubscription = null;
            }
            if (m_eventQueue != null)
            {
                if (Marshal.IsComObject(m_eventQueue)) Marshal.ReleaseComObject(m_eventQueue);
                m_eventQueue = null;
            }
            m_mediaServer = null;
        }

        #endregion

        /// <summary>
        /// Processes pending events from the queue and raises DevicesChanged when the device list changed.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void ProcessPendingEvents()
        {
            // A thread's name can be set only once, so it is assigned only when the pool thread
            // has none yet.
            if (System.Threading.Thread.CurrentThread.Name == null) System.Threading.Thread.CurrentThread.Name = "DLNAPlayToControllerPlugin.ProcessPendingEvents";
            bool deviceListChanged = false;
            try
            {
                // Several device-list events in one tick collapse into a single notification;
                // other named events are ignored.
                while (m_eventQueue.HasEvents())
                {
                    INMCFNamedEvent eventData = m_eventQueue.PeekEvent() as INMCFNamedEvent;
                    if (eventData != null)
                    {
                        // At the moment we are only interested in 'device list changed' events
                        string deviceListChangedName = "NMMS.ClientDeviceListChanged..{EC8BFC9D-AF91-43D5-B20A-61EF7A025A9A}";
                        if (eventData.GetName() == deviceListChangedName)
                        {
                            deviceListChanged = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // A failure while reading the queue is swallowed, and a change already seen before it
            // is still reported.
            if (deviceListChanged)
            {
                SendDevicesChangedEvent();
            }

            // Wake up again
            lock (m_lockTimer)
            {
                // Null means Dispose has run; the timer is then not restarted and polling stops.
                if (m_timerPeekEvents != null)
                {
                    m_timerPeekEvents.Change(m_timerPeekEventsPeriod, TimeSpan.FromMilliseconds(-1));
                }
            }
        }

        private void SendDevicesChangedEvent()
        {
            EventHandler devicesChanged = null;
            lock (m_lockEvents)
            {
                // The handler list is copied under the lock and then handed to
                // SimpleTaskThreadPool instead of being called inline, so subscribers neither run
                // under m_lockEvents nor run inside the tick.
                devicesChanged = m_devicesChangedEvent != null ? (EventHandler)m_devicesChangedEvent.Clone() : null;
            }
            if (devicesChanged != null)
            {
                SimpleTaskThreadPool.QueueUserWorkItem(() =>
                {
                    devicesChanged(this, EventArgs.Empty);
                });
            }
        }

        #region IPlayToPlugin Members

        public string DeviceCategoryId
        {
            get { return "DLNA DMR"; }
        }

        public string DeviceCategoryDisplayName
        {
            get { return Strings.IDS_PLUGIN_DLNA_PLAYTO_DIGITAL_MEDIA_RENDERERS_CATEGORY_NAME; }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public System.Collections.Generic.IEnumerable<IPlayToDevice> EnumDevices()
        {
            // Returns null once disposed, and an empty list if fetching the device list throws.
            System.Collections.Generic.IEnumerable<IPlayToDevice> devices = null;
            if (m_mediaServer == null)
            {
                return devices;
            }
            try
            {
                // Keeps only devices whose access flags contain the allowed bit, and drops devices
                // that CreateDevice rejects. The query is deferred: the list is fetched here, but
                // filtering and device creation run when the caller enumerates the result.
                devices = m_mediaServer.GetDiscoveredClientDevices().OfType<INMMSClientDevice>().Where(
                    d => (d.AccessFlags & unchecked((int)NMMS_AccessFlags.NMMS_ACCESSFLAGS_ALLOWED)) != 0).Select(
                    d => DLNAPlayToDevice.CreateDevice(m_dataProvider, m_mediaServer, d)).Where(
                    d => d != null);
            }
            catch (Exception)
            {
                devices = new System.Collections.Generic.List<IPlayToDevice>();
            }
            return devices;
        }

        public IPlayToDevice TryGetOnlineDevice(string deviceId)
        {
            // Throws for a null id. Otherwise returns null when disposed, when no online device
            // has this id, or when the lookup fails.
            if (deviceId == null)
            {
                throw new ArgumentNullException("deviceId");
            }

            IPlayToDevice device = null;
            if (m_mediaServer == null)
            {
                return device;
            }
            INMMSClientDeviceList deviceList = null;
            try
            {
                deviceList = m_mediaServer.GetDiscoveredClientDevices();
                // FirstOrDefault runs the query before the list's COM wrapper is released below.
                // Only the first online match is wrapped.
                device = deviceList.OfType<INMMSClientDevice>().
                    Where(d => d.DeviceId == deviceId).
                    Where(d => d.IsOnline).
                    Select(d => DLNAPlayToDevice.CreateDevice(m_dataProvider, m_mediaServer, d)).
                    FirstOrDefault();
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }
            if (deviceList != null)
            {
                if (Marshal.IsComObject(deviceList)) Marshal.ReleaseComObject(deviceList);
                deviceList = null;
            }
            return device;
        }

        /// <summary>
        /// Subscribers are stored under m_lockEvents, the same lock SendDevicesChangedEvent copies
        /// them under.
        /// </summary>
        public event EventHandler DevicesChanged
        {
            add
            {
                lock (m_lockEvents)
                {
                    m_devicesChangedEvent += value;
                }
            }
            remove
            {
                lock (m_lockEvents)
                {
                    m_devicesChangedEvent -= value;
                }
            }
        }

        #endregion
    }
}
