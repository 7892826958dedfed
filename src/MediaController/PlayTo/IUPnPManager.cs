/*
 * Lists the queries and commands the play-to side can send to the media server about its client
 * devices, each device named by its id string. They cover refreshing the device list, reading
 * model descriptions and protocol support, deciding on transcoding from metadata and media kind,
 * and dropping a device or its timer.
 */
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace MediaController.PlayTo
{
    /// <summary>
    /// The media server's queries and commands about its client devices.
    /// </summary>
    public interface IUPnPManager
    {
        void RefreshDeviceList();

        void ResetHttpCacheInfo();

        string GetDeviceModeDescription(string deviceId);

        bool GetDeviceProtocolInfo(string deviceId);

        bool AutoDetectTranscoding(IObjectMetadata originalMetadata, MediaKind mediaKindType);

        bool IsSupportMP3(string deviceId);

        void UnregisterDevice(string deviceId);

        void RemoveDeviceTimer(string deviceId);
    }
}
