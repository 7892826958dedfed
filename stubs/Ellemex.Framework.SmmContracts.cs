// Stand-in for the host's contracts assembly (Ellemex.Framework.SmmContracts): the kinds of media.
// The host's files name one kind in several ways; those names share one value.
namespace Ellemex.Framework.SmmContracts.MediaLibrary
{
    [System.Flags]
    public enum MediaKind
    {
        None = 0,
        Image = 1,
        Audio = 2,
        Video = 4,
        Picture = Image,
        Photo = Image,
        ImageFile = Image,
        image = Image,
        Music = Audio,
        Track = Audio,
        AudioFile = Audio,
        music = Audio,
        Movie = Video,
        VideoFile = Video,
        video = Video,
        all = Image | Audio | Video,
    }
}
