/*
 * Defines the contract for driving one play-to device. A controller combines the device's current
 * state and its client capabilities with commands for playlists, transport, volume and play mode.
 * Events report changes in state, in the current item and in errors back to the caller. Commands
 * can be issued either by direct calls or as command objects passed to Execute.
 */
using System;
using System.Collections.Generic;
using Ellemex.MediaLibrary;

namespace MediaController.PlayTo
{
    /// <summary>
    /// Drives one play-to device; its state and capabilities come with it.
    /// </summary>
    public interface IPlayToDeviceController : IPlayToDeviceState, IPlayToClientDeviceCapabilities
    {
        /// <summary>
        /// Handlers receive the state as an IPlayToDeviceState and read the current values from it.
        /// </summary>
        event EventHandler<DLNAPlaybackStateEventArgs> PlaybackStateChanged;

        /// <summary>
        /// Handlers receive both the previous and the current file URI and virtual URI.
        /// </summary>
        event EventHandler<DLNACurrentUriChangedEventArgs> CurrentUriChanged;

        /// <summary>
        /// Handlers receive the failed action, its exception and any URIs involved.
        /// </summary>
        event EventHandler<DLNAPlayToErrorEventArgs> ErrorHappened;

        event EventHandler<EventArgs> AutoDetectPlayedAgain;

        string DisplayName { get; }

        string DeviceId { get; }

        bool IsTerminate { get; set; }

        bool IsLimited { get; set; }

        bool IsLicenseChecking { get; set; }

        bool SetPlaylist(IEnumerable<Uri> localFileUris, int numberOfAttempts);

        bool SetFileUri(Uri localFileUri, int numberOfAttempts);

        bool SetTimeline(object timeline, string name);

        void CreatePlaylistFile(IEnumerable<IUIMediaItem> mediaItems, int currentIndex);

        void PlayPlaylistItem(int index);

        void Play();

        void Stop();

        void Exit();

        void Pause();

        void Seek(TimeSpan newPosition);

        void SetSpeed(double speed);

        void SetMute(bool mute);

        void SetVolume(double volume);

        void Next();

        void Previous();

        void SetPlayMode(string playMode);

        /// <summary>
        /// Runs a command object against this controller, as an alternative to the direct calls
        /// above.
        /// </summary>
        void Execute(IControllerCommand<IPlayToDeviceController> command);
    }

    /// <summary>
    /// What the device can do now and what it is doing; a Has* member says whether the value
    /// beside it is known.
    /// </summary>
    public interface IPlayToDeviceState
    {
        bool CanPlay { get; }

        bool CanPause { get; }

        bool CanNext { get; }

        bool CanPrevious { get; }

        bool CanStop { get; }

        bool CanSeek { get; }

        bool CanSetSpeed { get; }

        IEnumerable<double> SupportedSpeeds { get; }

        bool CanSetVolume { get; }

        bool CanMute { get; }

        bool HasIsPlaying { get; }

        bool HasIsPaused { get; }

        bool HasIsStopped { get; }

        bool HasCurrentSpeed { get; }

        bool HasCurrentPosition { get; }

        bool HasDuration { get; }

        bool HasVolume { get; }

        bool HasIsMuted { get; }

        bool IsPlaying { get; }

        bool IsPaused { get; }

        bool IsStopped { get; }

        double CurrentSpeed { get; }

        TimeSpan CurrentPosition { get; }

        TimeSpan Duration { get; }

        double Volume { get; }

        bool IsMuted { get; }
    }

    public interface IPlayToClientDeviceCapabilities
    {
        bool HasClientDeviceCapability(ClientDeviceCapability capability);
    }

    /// <summary>
    /// Capabilities of a client device; the values are those of the engine's
    /// CLIENTDEVICE_CAPABILITIES.
    /// </summary>
    public enum ClientDeviceCapability
    {
        /// <summary>
        /// These numbers mirror CLIENTDEVICE_CAPABILITIES, so renumbering them would break the
        /// mapping to the engine's values.
        /// </summary>
        DLNA = 1,
        StopBeforePlaylistChange = 2,
        HasSlowPlaySpeedSupport = 3,
    }
}
