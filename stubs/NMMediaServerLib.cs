// Stand-in for the media server engine's COM library (NMMediaServerLib): start-up, the server (name,
// settings, start/stop, client devices that a test or the example adds, access control, events,
// binding media to DIDL-Lite objects, a client's browse) and the HLS segmenter. No network service is run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Ellemex.Framework.SmmContracts;
using NMCoFoundationLib;
using NMUPnPServicesLib;

namespace NMMediaServerLib
{
    public interface INMMSKeepAliveCallback
    {
        void KeepAliveCall();
    }

    public interface INMMSInitApplication
    {
        INMMSApplication InitApplication(INMMSKeepAliveCallback keepAliveCallback, INMCFEventQueue eventQueue, object reserved);
    }

    public interface INMMSApplication
    {
        INMMediaServer Connect(INMMSDataProvider dataProvider, uint processId, string directory);
    }

    public interface INMMSDataProvider
    {
        string GetRootUri();

        INMMSObjectInfo GetObjectByUri(string bstrUri);

        INMCFStringVariantDictionaryEnumerator GetSearchDirectoryEnumeratorByFolderUri(
            string bstrDeviceID,
            string bstrUri,
            string bstrUserAgent,
            int dlnaDataTypesFlags,
            string bstrFilter,
            string bstrSortCriteria,
            uint ulStartingIndex,
            uint ulRequestedCount,
            out uint pulNumberReturned,
            out uint pulTotalMatches,
            out bool pbContainerChanged);

        string[] GetSearchDirectoryUrisForUri(string bstrUri);
    }

    public interface INMMSObjectInfo
    {
        string UPnPMediaClass { get; }
        string DisplayName { get; }
        int ResourceCount { get; }
        DateTime ModifiedTime { get; }
        string OriginalUri { get; }
        string SourceUri { get; }
        INMCFMediaObjectMetaData get_MediaObjectMetaData(int lIndex);
        bool get_IsTranscoded(int nIndex);
        bool get_IsHLS(int nIndex);
        string GetFixedContainerId(out bool pbMayContainFixedContainerIds);
        IStream OpenResourceAsStream(int lIndex, string bstrFileName, out int lFlag);
        IStream OpenThumbnailAsStream(int nWidth, int nHeight);
    }

    public interface INMMediaServer
    {
        bool IsMediaServerRunning { get; }
        void SetServerName(string name);
        void ApplySettings();
        void SetSupportCORS();
        void StartMediaServer();
        void StopMediaServer();
        void ResetHttpCacheInfo();
        void RefreshDeviceList();
        void UnRegisterDevice(string deviceId);
        void RemoveDeviceTimer(string deviceId);
        INMCFEventSubscription SubscribeForEvents(INMCFEventQueue eventQueue, INMCFEventContext context);
        INMMSClientDeviceList GetDiscoveredClientDevices();
        INMMSDidlObjectManager GetDidlObjectManager();
        INMMSSettingsAccessor GetServerSettingsAccessor();
        INMMSAccessControlList GetAccessControlList();
        void BindMediaToServer(string uri, INMMSClientDeviceCustomizer customizer, out INMUPnPDidlObject didlObject);
    }

    public interface INMMSDidlObjectManager
    {
        void RaiseContainerChangedEvent(IEnumerable<string> containerUris);
    }

    public interface INMMSSettingsAccessor
    {
        object GetSetting(string name);
        void SetSetting(string name, object value);
    }

    public interface INMMSClientDeviceList : IEnumerable
    {
    }

    public interface INMMSClientDevice
    {
        string DeviceId { get; }
        string DisplayName { get; }
        string IpAddress { get; }
        string MacAddress { get; }
        string ModelDescription { get; }
        bool IsOnline { get; }
        bool HasMediaController { get; }
        int AccessFlags { get; }
        NMMS_ClientDeviceType Type { get; }
        INMUPnPMediaController GetMediaController();
        INMMSClientDeviceCustomizer GetCustomizer();
    }

    public interface INMMSClientDeviceCustomizer
    {
        INMMSClientDeviceCapabilities GetCapabilities();
    }

    public interface INMMSClientDeviceCapabilities
    {
        /// <summary>Sets <paramref name="result"/> to whether the device has the first <paramref name="count"/> capabilities (count is 1 here).</summary>
        void CheckCapabilities(ref CLIENTDEVICE_CAPABILITIES capabilities, int count, ref bool result);
    }

    public interface INMMSAccessControlList : IEnumerable
    {
    }

    public interface INMMSAccessControl
    {
        string AccessControlId { get; }
        int AccessFlags { get; set; }
        INMMSClientDeviceList Devices { get; }
    }

    /// <summary>A renderer's media controller; the services it hands out are in NMUPnPServicesLib.</summary>
    public interface INMUPnPMediaController
    {
        string GetSinkProtocolInfo();
        INMUPnPAVTransport GetAVTransport();
        INMUPnPRenderingControl GetRenderingControl();
        INMUPnPMediaControlPlayListEditor GetPlayListEditor();

        /// <summary>Sends the edited playlist to the device: 0x1 the whole list, 0x8 only the next entry.</summary>
        void ApplyPlayList(uint flags);
    }

    public enum NMMS_ClientDeviceType
    {
        NMMS_DEVICE_LOCALHOST,
        NMMS_DEVICE_CLIENT,
    }

    public enum NMMS_AccessFlags : uint
    {
        NMMS_ACCESSFLAGS_ALLOWED = 1,
    }

    public enum CLIENTDEVICE_CAPABILITIES
    {
        CLIENTDEVICE_CAPABILITY_DLNA = 1,
        CLIENTDEVICE_CAPABILITY_STOP_BEFORE_PLAYLIST_CHANGE = 2,
        CLIENTDEVICE_CAPABILITY_HAS_SLOW_PLAY_SPEED_SUPPORT = 3,
    }

    public class NMMSInitApplicationClass : INMMSInitApplication
    {
        public INMMSApplication InitApplication(INMMSKeepAliveCallback keepAliveCallback, INMCFEventQueue eventQueue, object reserved)
        {
            return new NMMSApplicationClass();
        }
    }

    /// <summary>The in-process start-up: it is also the application that it hands back.</summary>
    public class NMMSInitApplicationInProcClass : INMMSInitApplication, INMMSApplication
    {
        public INMMSApplication InitApplication(INMMSKeepAliveCallback keepAliveCallback, INMCFEventQueue eventQueue, object reserved)
        {
            return this;
        }

        public INMMediaServer Connect(INMMSDataProvider dataProvider, uint processId, string directory)
        {
            return NMMediaServerClass.Connect(dataProvider, directory);
        }
    }

    public class NMMSApplicationClass : INMMSApplication
    {
        public INMMediaServer Connect(INMMSDataProvider dataProvider, uint processId, string directory)
        {
            return NMMediaServerClass.Connect(dataProvider, directory);
        }
    }

    /// <summary>
    /// The engine's server. There is one per process (<see cref="Default"/>), as there is one engine:
    /// each Connect hands it out with the caller's data provider. Client devices are added and removed
    /// by a test or the example, as the engine's discovery would.
    /// </summary>
    public class NMMediaServerClass : INMMediaServer
    {
        public const string ClientDeviceListChangedEventName = "NMMS.ClientDeviceListChanged..{EC8BFC9D-AF91-43D5-B20A-61EF7A025A9A}";

        private readonly object lockObject = new object();
        private readonly List<NMMSClientDeviceClass> devices = new List<NMMSClientDeviceClass>();
        private readonly EventSubscribers subscribers = new EventSubscribers();
        private readonly NMMSSettingsAccessorClass settings = new NMMSSettingsAccessorClass();
        private readonly NMMSDidlObjectManagerClass didlObjectManager = new NMMSDidlObjectManagerClass();
        private bool isRunning;

        public static NMMediaServerClass Default { get; } = new NMMediaServerClass();

        public INMMSDataProvider DataProvider { get; private set; }

        public string Directory { get; private set; }

        public string ServerName { get; private set; }

        public bool SupportsCORS { get; private set; }

        internal static NMMediaServerClass Connect(INMMSDataProvider dataProvider, string directory)
        {
            Default.DataProvider = dataProvider;
            Default.Directory = directory;
            return Default;
        }

        public bool IsMediaServerRunning
        {
            get { lock (lockObject) { return isRunning; } }
        }

        public void SetServerName(string name)
        {
            ServerName = name;
        }

        public void ApplySettings()
        {
        }

        public void SetSupportCORS()
        {
            SupportsCORS = true;
        }

        public void StartMediaServer()
        {
            lock (lockObject)
            {
                isRunning = true;
            }
        }

        public void StopMediaServer()
        {
            lock (lockObject)
            {
                isRunning = false;
            }
        }

        public void ResetHttpCacheInfo()
        {
        }

        /// <summary>A new search: subscribers are told that the device list may have changed.</summary>
        public void RefreshDeviceList()
        {
            PostClientDeviceListChanged();
        }

        /// <summary>Forgets the device, so it is no longer among the discovered devices.</summary>
        public void UnRegisterDevice(string deviceId)
        {
            RemoveClientDevice(deviceId);
        }

        /// <summary>The stand-in keeps no per-device timers.</summary>
        public void RemoveDeviceTimer(string deviceId)
        {
        }

        public INMCFEventSubscription SubscribeForEvents(INMCFEventQueue eventQueue, INMCFEventContext context)
        {
            return subscribers.Subscribe(eventQueue, context);
        }

        public INMMSClientDeviceList GetDiscoveredClientDevices()
        {
            lock (lockObject)
            {
                return new NMMSClientDeviceListClass(devices);
            }
        }

        public INMMSDidlObjectManager GetDidlObjectManager()
        {
            return didlObjectManager;
        }

        public INMMSSettingsAccessor GetServerSettingsAccessor()
        {
            return settings;
        }

        /// <summary>One access control per discovered device, named by its MAC address (or id).</summary>
        public INMMSAccessControlList GetAccessControlList()
        {
            lock (lockObject)
            {
                return new NMMSAccessControlListClass(devices.Select(d => new NMMSAccessControlClass(d)));
            }
        }

        /// <summary>
        /// Makes the DIDL-Lite item for the data provider's object at the URI: its title and class,
        /// and per resource one res on each IPv4 address of the local interfaces that are not down, at the
        /// "WebServerPort" setting, with the mime type, duration and resolution of the resource's metadata.
        /// </summary>
        public void BindMediaToServer(string uri, INMMSClientDeviceCustomizer customizer, out INMUPnPDidlObject didlObject)
        {
            INMMSObjectInfo info = DataProvider?.GetObjectByUri(uri);
            if (info == null)
            {
                throw new COMException("No object for " + uri, unchecked((int)0x80004005));
            }
            didlObject = DidlObjectOf(uri, "-1", info);
        }

        /// <summary>
        /// A client's Browse of the container at the URI (the data provider's root when null): the
        /// provider is asked for the container, then for the page of its children from start, at most
        /// count of them (0: all), with no type filter; each child is read into a DIDL-Lite object as
        /// in BindMediaToServer, its parent being the container.
        /// </summary>
        public INMUPnPDidlObjectList Browse(string deviceId, string userAgent, string uri, uint start, uint count, out uint total, out bool containerChanged)
        {
            uri = uri ?? DataProvider.GetRootUri();
            if (DataProvider.GetObjectByUri(uri) == null)
            {
                throw new COMException("No object for " + uri, unchecked((int)0x80004005));
            }
            INMCFStringVariantDictionaryEnumerator children = DataProvider.GetSearchDirectoryEnumeratorByFolderUri(
                deviceId, uri, userAgent, 0, "*", string.Empty, start, count, out uint returned, out total, out containerChanged);
            var list = new NMUPnPDidlObjectListClass();
            while (children.MoveNext())
            {
                list.PushBack(DidlObjectOf(children.GetKey(), uri, (INMMSObjectInfo)children.GetValue()));
            }
            return list;
        }

        private INMUPnPDidlObject DidlObjectOf(string uri, string parentId, INMMSObjectInfo info)
        {
            var item = new NMUPnPDidlObjectClass();
            item.SetProperty("@id", uri);
            item.SetProperty("@parentID", parentId);
            item.SetProperty("@restricted", "1");
            item.SetProperty("dc:title", info.DisplayName);
            item.SetProperty("upnp:class", info.UPnPMediaClass);

            object port = settings.GetSetting("WebServerPort");
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus != OperationalStatus.Down)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .ToList();
            for (int index = 0; index < info.ResourceCount; index++)
            {
                var metadata = info.get_MediaObjectMetaData(index) as NMCFMediaObjectMetaDataClass;
                string mimeType = FindValue(metadata, PredefinedPropertyKey.MimeType) as string ?? "*";
                string flags = info.get_IsTranscoded(index) ? "DLNA.ORG_CI=1" : "*";
                foreach (var address in addresses)
                {
                    var resource = new NMUPnPDidlObjectResourceClass(string.Format(
                        CultureInfo.InvariantCulture, "http://{0}:{1}/MediaServer/{2}/{3}", address, port, index, Uri.EscapeDataString(uri)));
                    resource.SetAttribute("res@protocolInfo", "http-get:*:" + mimeType + ":" + flags);
                    if (FindValue(metadata, PredefinedPropertyKey.Duration) is double seconds)
                    {
                        var duration = TimeSpan.FromSeconds(seconds);
                        resource.SetAttribute("res@duration", string.Format(
                            CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}.{3:000}", (int)duration.TotalHours, duration.Minutes, duration.Seconds, duration.Milliseconds));
                    }
                    if (FindValue(metadata, PredefinedPropertyKey.Resolution) is string resolution)
                    {
                        resource.SetAttribute("res@resolution", resolution);
                    }
                    item.AddResource(resource);
                }
            }
            return item;
        }

        public void AddClientDevice(NMMSClientDeviceClass device)
        {
            lock (lockObject)
            {
                devices.Add(device);
            }
            device.ListChanged = PostClientDeviceListChanged;
            PostClientDeviceListChanged();
        }

        public void RemoveClientDevice(string deviceId)
        {
            lock (lockObject)
            {
                devices.RemoveAll(d => d.DeviceId == deviceId);
            }
            PostClientDeviceListChanged();
        }

        private void PostClientDeviceListChanged()
        {
            subscribers.Post(context => new NMCFNamedEventClass(ClientDeviceListChangedEventName, context));
        }

        /// <summary>The first value under the key's id, general before stream metadata.</summary>
        private static object FindValue(NMCFMediaObjectMetaDataClass metadata, PredefinedPropertyKey key)
        {
            return metadata?.AllContainers()
                .Select(c => c.GetValue((int)key))
                .FirstOrDefault(v => v != null);
        }
    }

    /// <summary>A discovered device; a test sets what the engine would have found out about it.</summary>
    public class NMMSClientDeviceClass : INMMSClientDevice, INMMSClientDeviceCustomizer, INMMSClientDeviceCapabilities
    {
        public NMMSClientDeviceClass(string deviceId, string displayName, string ipAddress)
        {
            DeviceId = deviceId;
            DisplayName = displayName;
            IpAddress = ipAddress;
        }

        public string DeviceId { get; set; }
        public string DisplayName { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; } = string.Empty;
        public string ModelDescription { get; set; } = string.Empty;

        /// <summary>Going on- or offline is told to the server's subscribers as a change of the device list.</summary>
        public bool IsOnline
        {
            get { return isOnline; }
            set
            {
                if (isOnline != value)
                {
                    isOnline = value;
                    ListChanged?.Invoke();
                }
            }
        }

        private bool isOnline = true;

        internal Action ListChanged { get; set; }

        public int AccessFlags { get; set; } = (int)NMMS_AccessFlags.NMMS_ACCESSFLAGS_ALLOWED;
        public NMMS_ClientDeviceType Type { get; set; } = NMMS_ClientDeviceType.NMMS_DEVICE_CLIENT;

        /// <summary>The device's renderer; null for a device that renders nothing.</summary>
        public INMUPnPMediaController MediaController { get; set; } = new NMUPnPMediaControllerClass();

        public HashSet<CLIENTDEVICE_CAPABILITIES> Capabilities { get; } = new HashSet<CLIENTDEVICE_CAPABILITIES>();

        public bool HasMediaController
        {
            get { return MediaController != null; }
        }

        public INMUPnPMediaController GetMediaController()
        {
            return MediaController;
        }

        public INMMSClientDeviceCustomizer GetCustomizer()
        {
            return this;
        }

        public INMMSClientDeviceCapabilities GetCapabilities()
        {
            return this;
        }

        public void CheckCapabilities(ref CLIENTDEVICE_CAPABILITIES capabilities, int count, ref bool result)
        {
            result = Capabilities.Contains(capabilities);
        }
    }

    public class NMMSClientDeviceListClass : INMMSClientDeviceList
    {
        private readonly List<INMMSClientDevice> devices;

        public NMMSClientDeviceListClass(IEnumerable<INMMSClientDevice> devices)
        {
            this.devices = new List<INMMSClientDevice>(devices);
        }

        public IEnumerator GetEnumerator()
        {
            return devices.GetEnumerator();
        }
    }

    public class NMMSAccessControlClass : INMMSAccessControl
    {
        private readonly NMMSClientDeviceClass device;

        public NMMSAccessControlClass(NMMSClientDeviceClass device)
        {
            this.device = device;
        }

        public string AccessControlId
        {
            get { return string.IsNullOrEmpty(device.MacAddress) ? device.DeviceId : device.MacAddress; }
        }

        /// <summary>The flags are the device's own.</summary>
        public int AccessFlags
        {
            get { return device.AccessFlags; }
            set { device.AccessFlags = value; }
        }

        public INMMSClientDeviceList Devices
        {
            get { return new NMMSClientDeviceListClass(new[] { device }); }
        }
    }

    public class NMMSAccessControlListClass : INMMSAccessControlList
    {
        private readonly List<INMMSAccessControl> accessControls;

        public NMMSAccessControlListClass(IEnumerable<INMMSAccessControl> accessControls)
        {
            this.accessControls = new List<INMMSAccessControl>(accessControls);
        }

        public IEnumerator GetEnumerator()
        {
            return accessControls.GetEnumerator();
        }
    }

    /// <summary>The server's settings by name, kept as set; the web server port and unknown MAC addresses have defaults.</summary>
    public class NMMSSettingsAccessorClass : INMMSSettingsAccessor
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>
        {
            { "WebServerPort", 8099 },
            { "AllowUnknownMacAddresses", true },
        };

        public object GetSetting(string name)
        {
            lock (values)
            {
                values.TryGetValue(name, out object value);
                return value;
            }
        }

        public void SetSetting(string name, object value)
        {
            lock (values)
            {
                values[name] = value;
            }
        }
    }

    /// <summary>Records each container-changed notice, in order.</summary>
    public class NMMSDidlObjectManagerClass : INMMSDidlObjectManager
    {
        public List<string[]> ContainerChangedEvents { get; } = new List<string[]>();

        public void RaiseContainerChangedEvent(IEnumerable<string> containerUris)
        {
            var uris = containerUris.ToArray();
            lock (ContainerChangedEvents)
            {
                ContainerChangedEvents.Add(uris);
            }
        }
    }

    /// <summary>
    /// The HLS segmenter: on Start it writes the source stream's bytes as one segment, "segmentFile0.ts",
    /// and an index, "index.m3u8", into the folder. Status: -1 not ready, 0 ready, 6 out of space.
    /// </summary>
    public class CStreamSegment : IDisposable
    {
        private const int NotReady = -1;
        private const int Ready = 0;
        private const int OutOfSpace = 6;
        private const string SegmentFileName = "segmentFile0.ts";
        private const string IndexFileName = "index.m3u8";

        private string folder;
        private uint duration;
        private IStream source;
        private int status = NotReady;

        public void SetFilePath(string path)
        {
            folder = path;
        }

        public void SetDuration(uint seconds)
        {
            duration = seconds;
        }

        public void SetStream(IStream stream)
        {
            source = stream;
        }

        public void Start()
        {
            try
            {
                File.WriteAllBytes(Path.Combine(folder, SegmentFileName), source == null ? new byte[0] : ComStream.ReadAll(source));
                File.WriteAllText(Path.Combine(folder, IndexFileName), string.Format(CultureInfo.InvariantCulture,
                    "#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:{0}\n#EXT-X-MEDIA-SEQUENCE:0\n#EXTINF:{0},\n{1}\n#EXT-X-ENDLIST\n",
                    duration, SegmentFileName));
                status = Ready;
            }
            catch (IOException)
            {
                status = OutOfSpace;
            }
        }

        public int GetFullIndexFile(out string filePath)
        {
            filePath = status == Ready ? Path.Combine(folder, IndexFileName) : null;
            return status;
        }

        public int CheckSegmentFile(string fileName)
        {
            return status == Ready && File.Exists(Path.Combine(folder, fileName)) ? Ready : NotReady;
        }

        public int GetSegmenterStatus()
        {
            return status;
        }

        public void Stop()
        {
            source = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
