/*
 * Wraps a play-to plug-in so that its holders can be cut off from it. While connected, calls and
 * DevicesChanged pass through, with the wrapper as sender. After DisconnectAndDisposeInnerObject,
 * calls return empty results, and the inner plug-in has been unsubscribed and disposed if it
 * implements IDisposable.
 */
using System;
using System.Collections.Generic;

namespace MediaController.PlayTo
{
    public interface IPlayToInterfaceWrapper
    {
        void DisconnectAndDisposeInnerObject();
    }

    /// <summary>
    /// Hands a plug-in on to others and can let go of it, so that nobody keeps it alive after
    /// the media server stopped.
    /// </summary>
    public sealed class PlayToInterfaceWrapperIPlayToPlugin : IPlayToPlugin, IPlayToInterfaceWrapper
    {
        private IPlayToPlugin inner;
        private readonly string deviceCategoryId;

        public PlayToInterfaceWrapperIPlayToPlugin(IPlayToPlugin plugin)
        {
            inner = plugin;
            // The id is copied at construction, so it still answers after the inner plug-in is
            // released.
            deviceCategoryId = plugin.DeviceCategoryId;
            inner.DevicesChanged += InnerDevicesChanged;
        }

        public event EventHandler DevicesChanged;

        public string DeviceCategoryId
        {
            get { return deviceCategoryId; }
        }

        public string DeviceCategoryDisplayName
        {
            get { return inner == null ? string.Empty : inner.DeviceCategoryDisplayName; }
        }

        public IEnumerable<IPlayToDevice> EnumDevices()
        {
            return inner == null ? new IPlayToDevice[0] : inner.EnumDevices();
        }

        public IPlayToDevice TryGetOnlineDevice(string deviceId)
        {
            return inner == null ? null : inner.TryGetOnlineDevice(deviceId);
        }

        public void DisconnectAndDisposeInnerObject()
        {
            // Clearing the field first means a second call returns at once, so the plug-in is
            // unsubscribed and disposed only once.
            IPlayToPlugin plugin = inner;
            inner = null;
            if (plugin == null)
            {
                return;
            }
            plugin.DevicesChanged -= InnerDevicesChanged;
            (plugin as IDisposable)?.Dispose();
        }

        private void InnerDevicesChanged(object sender, EventArgs e)
        {
            // Re-raised with the wrapper as sender, not the inner plug-in.
            DevicesChanged?.Invoke(this, e);
        }
    }
}
