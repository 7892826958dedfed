using System;
using System.Collections.Generic;

namespace MediaController.PlayTo
{
    /// <summary>
    /// A source of play-to devices of one category, such as DLNA renderers.
    /// </summary>
    public interface IPlayToPlugin
    {
        string DeviceCategoryId { get; }

        string DeviceCategoryDisplayName { get; }

        IEnumerable<IPlayToDevice> EnumDevices();

        IPlayToDevice TryGetOnlineDevice(string deviceId);

        event EventHandler DevicesChanged;
    }
}
