// Stand-in for the host's media library view layer (Ellemex.MediaLibrary): a media item as the
// host's screens show it.
using System;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace Ellemex.MediaLibrary
{
    public interface IUIMediaItem
    {
        Uri Uri { get; }
        string DisplayName { get; }
        string Artist { get; }
        string Album { get; }
        string MimeType { get; }
        MediaKind MediaKind { get; }
        TimeSpan Duration { get; }
        float AspectRatio { get; }
        int Width { get; }
        int Height { get; }
    }
}
