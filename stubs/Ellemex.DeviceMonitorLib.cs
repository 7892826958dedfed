// Stand-in for the host's device monitor (Ellemex.DeviceMonitorLib): the kinds of device it tells
// apart, and the report of a device's change.
using System;
using DeviceConnectorLib;

namespace Ellemex.DeviceMonitorLib
{
    public enum DeviceType
    {
        Unknown = 0,
        MediaRenderer = 1,
        MediaServer = 2,
    }

    /// <summary>A change of the device at DeviceUri.</summary>
    public class DeviceChangedEventArgs : EventArgs
    {
        public DeviceChangedEventArgs(Uri deviceUri, NMDevS_EVENT_TYPE deviceState)
        {
            DeviceUri = deviceUri;
            DeviceState = deviceState;
        }

        public Uri DeviceUri { get; }

        public NMDevS_EVENT_TYPE DeviceState { get; }
    }
}
