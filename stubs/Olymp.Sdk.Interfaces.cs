// Stand-in for the host SDK's interfaces (Olymp.Sdk.Interfaces) under which plug-ins export views.
namespace Olymp.Sdk.Interfaces
{
    /// <summary>The view of the streaming transcoding settings that the host shows.</summary>
    public interface IStreamingTranscodingSettingView
    {
    }
}
