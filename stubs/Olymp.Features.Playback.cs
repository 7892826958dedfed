// Stand-in for the host's playback feature (Olymp.Features.Playback): the player states.
namespace Olymp.Features.Playback
{
    public enum MediaPlayerState
    {
        None,
        Stopped,
        Playing,
        Paused,
        Stop = Stopped,
        Play = Playing,
        Pause = Paused,
    }
}
