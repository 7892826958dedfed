namespace MediaController.PlayTo
{
    public interface IPlayToDeviceItem
    {
        string DeviceId { get; }

        bool IsAvailable { get; }

        bool SupportMKV { get; }
    }

    /// <summary>
    /// A device as the play-to list shows it.
    /// </summary>
    public class PlayToDeviceItem : IPlayToDeviceItem
    {
        public PlayToDeviceItem(IPlayToDevice device)
        {
            Device = device;
            IsAvailable = device.IsOnline;
        }

        public IPlayToDevice Device { get; private set; }

        public string Name
        {
            get { return Device.DeviceName; }
        }

        public string DeviceId
        {
            get { return Device.DeviceId; }
        }

        public bool IsAvailable { get; set; }

        public bool SupportMKV
        {
            get { return Device.SupportMKV; }
        }
    }
}
