using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace MediaController.PlayTo
{
    /// <summary>
    /// One device that media can be played to.
    /// </summary>
    public interface IPlayToDevice
    {
        string DeviceId { get; }

        bool IsOnline { get; }

        string DeviceName { get; }

        string ModelDescription { get; }

        bool SupportMKV { get; set; }

        bool SupportMP3 { get; set; }

        bool CanPlayTo(MediaKind mediaKind);

        IPlayToDeviceController GetPlayToController();
    }
}
