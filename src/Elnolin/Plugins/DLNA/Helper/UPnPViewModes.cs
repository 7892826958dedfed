/*
 * Holds string keys naming the UPnP device view modes; each value is the class name, a dot and the
 * member name, so every key is unique.
 */
namespace Elnolin.Plugins.DLNA.Helper
{
	internal static class UPnPViewModes
	{
		public const string DeviceInfo = "UPnPViewModes.DeviceInfo";
		public const string UPnPDeviceItem = "UPnPViewModes.UPnPDeviceItem";
		public const string UPnPDeviceImageVideoLibrary = "UPnPViewModes.UPnPDeviceImageVideoLibrary";
		public const string UPnPDeviceImageVideoClass = "UPnPViewModes.UPnPDeviceImageVideoClass";
		public const string UPnPDeviceMusicBrowsing = "UPnPViewModes.UPnPDeviceMusicBrowsing";
		public const string UPnPDeviceMusicClass = "UPnPViewModes.UPnPDeviceMusicClass";
	}
}
