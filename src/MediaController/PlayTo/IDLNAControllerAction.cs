using System;
using Olymp.Features.Playback;

namespace MediaController.PlayTo
{
    /// <summary>
    /// An action sent to a DLNA renderer, timed from its creation until it ended.
    /// </summary>
    public interface IDLNAControllerAction
    {
        DLNAControllerActionType Type { get; }

        MediaPlayerState TargetState { get; }

        Exception Exception { get; set; }

        TimeSpan TimeNeeded { get; }

        TimeSpan Age { get; }

        void Ended();
    }

    public enum DLNAControllerActionType
    {
        Update,
        GetPosition,
        LogCurrentCapabilities,
        LogCurrentPlaybackSpeed,
        LogCurrentPosition,
        LogCurrentDuration,
        LogMediaInfo,
        LogVolume,
        LogCurrentPlaybackState,
        Exit,
        Stop,
        Play,
        Pause,
        Seek,
        SetSpeed,
        SetVolume,
        SetMute,
        Next,
        Previous,
        SetPlayMode,
        SetSlideShow,
        SetFileUri,
        SetVirtualUri,
        GetVirtualPlaylistEditor,
        PlayPlaylistVirtualItem,
    }

    public static class DLNAControllerActionTypeExtensions
    {
        /// <summary>
        /// True for the actions that only poll the renderer's state; they come before Exit in the
        /// enum.
        /// </summary>
        public static bool IsUpdateAction(this DLNAControllerActionType type)
        {
            return type < DLNAControllerActionType.Exit;
        }
    }
}
