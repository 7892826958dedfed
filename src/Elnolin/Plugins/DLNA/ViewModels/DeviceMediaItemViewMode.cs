/*
 * Defines the string keys for device media view modes and the enums behind the photo and video
 * filter and the transcoding settings. Three of the enums carry localizable description keys for
 * their members.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Olymp.Sdk.Helper;

namespace Elnolin.Plugins.DLNA.ViewModels
{
    public static class DeviceMediaItemViewMode
    {
        /// <summary>
        /// Every key starts with "MediaHub.MediaItemViewMode."; the video variants extend the
        /// ".Video" key.
        /// </summary>
        public const string Stack = "MediaHub.MediaItemViewMode.Stack";
        public const string Thumbnails = "MediaHub.MediaItemViewMode.Thumbnails";

        public const string Music = "MediaHub.MediaItemViewMode.Music";

        public const string Video = "MediaHub.MediaItemViewMode.Video";
        public const string VideoDetail = "MediaHub.MediaItemViewMode.Video.Detail";
        public const string VideoThumbnails = "MediaHub.MediaItemViewMode.Video.Thumbnails";
    }

    /// <summary>
    /// Photos is 1 and Videos is 2, so All is 3.
    /// </summary>
    [Flags]
    public enum ImageVideoFilterModes
    {
        /// <summary>
        /// All refers to members declared after it, which C# allows; its value is still 3.
        /// </summary>
        [LocalizableDescription("IDS_MEDIAITEM_FILTERBY_ALL")]
        All = Photos | Videos,

        [LocalizableDescription("IDS_PLUGIN_DLNA_PHOTOS")]
        Photos = 1 << 0,

        [LocalizableDescription("IDS_PLUGIN_DLNA_VIDEOS")]
        Videos = 1 << 1
    }

    public enum TranscodeResolution
    {
        /// <summary>
        /// Performance is 0, so it is the default for an uninitialised value.
        /// </summary>
        Performance = 0,
        Middle = 1,
        Quality = 2
    }

    public enum TranscodeType
    {
        /// <summary>
        /// Auto is 0, so it is the default for an uninitialised value.
        /// </summary>
        [LocalizableDescription("IDS_PLUGIN_DLNA_TRANCODE_AUTO")]
        Auto = 0,

        [LocalizableDescription("IDS_PLUGIN_DLNA_TRANCODE_ON")]
        On = 1,

        [LocalizableDescription("IDS_PLUGIN_DLNA_TRANCODE_OFF")]
        Off = 2
    }

}
