// Stand-in for the host's device manager (Ellemex.DeviceManagerLibrary): the devices connected to the
// computer or found on the network, and their volumes. Nothing is detected here: a test or the example
// reports a device's arrival and removal, as the host's device monitor would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using DeviceConnectorLib;
using Ellemex.DeviceMonitorLib;

namespace Ellemex.DeviceManagerLibrary
{
    /// <summary>A device and the volumes (storage roots) it holds media on.</summary>
    public class DeviceItem
    {
        public DeviceItem(string deviceId, string name, Uri deviceUri, DeviceType deviceType, params Uri[] volumeUris)
        {
            DeviceId = deviceId;
            Name = name;
            DeviceUri = deviceUri ?? throw new ArgumentNullException(nameof(deviceUri));
            DeviceType = deviceType;
            Volumes = volumeUris.Select(uri => new DeviceVolume(uri)).ToList().AsReadOnly();
        }

        public string DeviceId { get; }

        public string Name { get; }

        public Uri DeviceUri { get; }

        public DeviceType DeviceType { get; }

        public IList<DeviceVolume> Volumes { get; }

        public int VolumeCount => Volumes.Count;
    }

    public class DeviceVolume
    {
        public DeviceVolume(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    /// <summary>
    /// The connected devices, by URI. Each change is reported through DeviceChanged on the thread
    /// that made it.
    /// </summary>
    public sealed class DeviceManager
    {
        private readonly Dictionary<string, DeviceItem> devices = new Dictionary<string, DeviceItem>();

        public static DeviceManager Instance { get; } = new DeviceManager();

        public event EventHandler<DeviceChangedEventArgs> DeviceChanged;

        /// <summary>The connected device at the URI, or null.</summary>
        public DeviceItem GetConnectedDevice(Uri deviceUri)
        {
            lock (devices)
            {
                return deviceUri != null && devices.TryGetValue(deviceUri.AbsoluteUri, out DeviceItem device) ? device : null;
            }
        }

        /// <summary>A device was connected (the host's device monitor found it), or a connected one changed.</summary>
        public void AddDevice(DeviceItem device)
        {
            bool known;
            lock (devices)
            {
                known = devices.ContainsKey(device.DeviceUri.AbsoluteUri);
                devices[device.DeviceUri.AbsoluteUri] = device;
            }
            DeviceChanged?.Invoke(this, new DeviceChangedEventArgs(device.DeviceUri, known ? NMDevS_EVENT_TYPE.NMDevS_EVENT_MODIFY : NMDevS_EVENT_TYPE.NMDevS_DEVICE_ADDED));
        }

        /// <summary>
        /// The device at the URI went away. The removal is reported while the device is still
        /// connected; it is forgotten once the work queued on this thread's dispatcher has run, where
        /// the screens look the removed device up.
        /// </summary>
        public void RemoveDevice(Uri deviceUri)
        {
            DeviceItem removed = GetConnectedDevice(deviceUri);
            if (removed != null)
            {
                DeviceChanged?.Invoke(this, new DeviceChangedEventArgs(deviceUri, NMDevS_EVENT_TYPE.NMDevS_DEVICE_REMOVED));
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                {
                    lock (devices)
                    {
                        if (devices.TryGetValue(deviceUri.AbsoluteUri, out DeviceItem device) && device == removed)
                        {
                            devices.Remove(deviceUri.AbsoluteUri);
                        }
                    }
                }));
            }
        }

        /// <summary>Safely removes the device: it is gone afterwards.</summary>
        public void EjectDevice(DeviceItem device)
        {
            RemoveDevice(device.DeviceUri);
        }
    }
}
