/*
 * Wraps an optional play-to device for display in a list. A null device stands for this computer,
 * so it has an empty name and id and reports no MKV support.
 */
namespace MediaController.PlayTo
{
    public interface IPlayToDeviceItem
    {
        string DeviceId { get; }

        bool IsAvailable { get; }

        bool SupportMKV { get; }
    }

    /// <summary>
    /// A device as the play-to list shows it; with no device, it stands for this computer.
    /// </summary>
    public class PlayToDeviceItem : IPlayToDeviceItem
    {
        public PlayToDeviceItem(IPlayToDevice device)
        {
            Device = device;
            // IsOnline is read once here, so later changes to the device's online state show up
            // only if IsAvailable is set again.
            IsAvailable = device != null && device.IsOnline;
        }

        public IPlayToDevice Device { get; private set; }

        public string Name
        {
            get { return Device == null ? string.Empty : Device.DeviceName; }
        }

        public string DeviceId
        {
            get { return Device == null ? string.Empty : Device.DeviceId; }
        }

        public bool IsAvailable { get; set; }

        public bool SupportMKV
        {
            get { return Device != null && Device.SupportMKV; }
        }
    }
}
