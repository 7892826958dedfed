/*
 * Wraps one local media file as a UPnP/DLNA media item. It works out how many resources the item
 * offers, builds the metadata each resource advertises, and opens the stream a renderer asks for:
 * the original file, an HLS playlist or segment, a resized image, or a real-time transcode.
 * Construction sets the media kind, copies the saved transcode settings into the shared
 * DLNAStreamHelper state and runs AutoDetectTranscode. Its IsDLNATranscoding result then steers
 * ResourceCount, GetObjectMetadata, GetIsTranscoded and OpenResourceAsStream, so all four must
 * agree on what each index means. OpenResourceAsStream takes DLNAStreamHelper.StreamingLock,
 * checks the HD license, reports analytics and dispatches by device type. Static fields shared by
 * all instances hold the encoding list, the last played and last license-checked items, the
 * current HLS playlist name, the dialog guard and a timer that unregisters a shut-down device.
 */
namespace Elnolin.Plugins.DLNA.Data
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Threading;
    using System.Windows;
    using System.Windows.Resources;
    using System.Windows.Threading;
    using MediaController.PlayTo;
    using MediaController.PlayTo.DLNA;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Library;
    using Ellemex.Library.Helper;
    using Ellemex.License;
    using Ellemex.MediaLibrary;
    using NEE;
    using NMTTranscoderLib;
    using Elnolin.Plugins.DLNA.Helper;
    using Elnolin.Plugins.DLNA.Properties;
    using Elnolin.Plugins.DLNA.ViewModels;
    using Olymp.Sdk;
    using Olymp.Sdk.Dialogs;
    using Olymp.Sdk.Helper;
    using Olymp.Sdk.Properties;
    using Olymp.Sdk.ViewModels;
    using NeroLibrary = Ellemex.Framework.MediaLibrary;
    using NMediaLibrary = Ellemex.Framework.SmmContracts.MediaLibrary;

    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
    public partial class UPnPFileItem : IUPnPMediaItem, IDisposable
    {
        /// <summary>
        /// Container and codec families an EncodingProperties entry can ask for.
        /// GetTranscoderProfile maps each to a realtime profile name; MPEG2_PS and any unlisted
        /// value take the plain MPEG-2 profile in its default branch. InitEncodingProfiles builds
        /// entries of only MPEG2_TTS and AVCAAC_TTS.
        /// </summary>
        private enum EStreamType
        {
            MPEG2_PS,
            MPEG2_TTS,
            AVCAAC_TTS,
            WMV,
        }

        /// <summary>
        /// One row of the encoding table used for timeline transcodes. GetTimeline reads Width,
        /// Height and Framerate to build the slideshow timeline, and GetTranscoderProfile reads
        /// Framerate, VideoBitrate and StreamType to configure the realtime profile. The profile's
        /// output resolution is taken from the timeline's video group, not from Width and Height
        /// directly.
        /// </summary>
        private class EncodingProperties
        {
            public int Width;
            public int Height;
            public double Framerate;
            /// <summary>
            /// Bits per second, filled from the bitrate constants below or a literal; for example
            /// the MPEG2_TTS quality row carries 15,000,000.
            /// </summary>
            public int VideoBitrate;

            /// <summary>
            /// Decides the profile name, whether a TV format and constant bitrate are set, the
            /// audio bitrate and whether the TS muxer extension is configured.
            /// </summary>
            public EStreamType StreamType;
        }

        /// <summary>
        /// Shared by every instance and rebuilt by InitEncodingProfiles at the start of each
        /// GetTimelineStream call, so its contents always follow the device type and transcode
        /// resolution current at that moment. Indices into it come from GetTimelineStream's
        /// downIndex: with the one-entry list only index 0 is valid, with the six-entry list
        /// indices 0 to 5 are.
        /// </summary>
        private static List<EncodingProperties> encodingProperties = new List<EncodingProperties>();

        /// <summary>
        /// Raised with the item as sender by UnRegisterDevice, whether that is reached from an
        /// Endplaylist request or from the unregister timer. The event is static, so subscribers
        /// stay attached across all items.
        /// </summary>
        public static event EventHandler<EventArgs> PlaybackStopped;
        /// <summary>
        /// Raised by OpenM3U8PlaylistStream when the license check refuses a playlist entry's
        /// transcode. The args carry the entry's file path, the number after the last underscore of
        /// the entry's index name, and true for video or false for audio.
        /// </summary>
        public static event EventHandler<DLNACheckLicenseEventArgs> LicenseLimited;
        /// <summary>
        /// Library record of the file; it stays null for items built from a bare URI.
        /// OpenResourceAsStream treats a null record as needing the HD license check, and the
        /// analytics comparison treats two null records as the same file.
        /// </summary>
        private NeroLibrary.File file;
        /// <summary>
        /// Source of the global thumbnail provider. It falls back to the local library when the
        /// library constructor is given null, and stays unset for items built from a URI.
        /// </summary>
        private NeroLibrary.LibraryAdapter libraryAdapter;
        /// <summary>
        /// The bitrate constants are bits per second and are read through GetVideoTranscodeBitrate,
        /// InitEncodingProfiles and GetTranscoderProfile. WMV uses this one pair whatever
        /// resolution is chosen, and its audio rate is the only audio rate GetTranscoderProfile
        /// sets differently from 192,000.
        /// </summary>
        private const int wmvVideoBitrate = 6000000;
        private const int wmvAudioBitrate = 384000;

        /// <summary>
        /// MPEG-2 transport stream pairs for Quality, Middle and Performance. The Middle pair is
        /// also the fallback for an unrecognized resolution and the starting value in
        /// GetTranscodedVideoMetadata and OpenTranscodedVideoStream.
        /// </summary>
        private const int mpegTTSQualityVideoBitrate = 15000000;
        private const int mpegTTSQualityAudioBitrate = 384000;

        private const int mpegTTSMiddleVideoBitrate = 10000000;
        private const int mpegTTSMiddleAudioBitrate = 256000;

        private const int mpegTTSPerformanceVideoBitrate = 8000000;
        private const int mpegTTSPerformanceAudioBitrate = 192000;

        /// <summary>
        /// AVC/AAC pairs. The audio rate is 192,000 at all three resolutions, and
        /// GetVideoTranscodeBitrate gives an unrecognized resolution the Quality pair.
        /// </summary>
        private const int AVCMiddleVideoBitrate = 2000000;
        private const int AVCMiddleAudioBitrate = 192000;

        private const int AVCPerformanceVideoBitrate = 1600000;
        private const int AVCPerformanceAudioBitrate = 192000;

        private const int AVCQualityVideoBitrate = 3000000;
        private const int AVCQualityAudioBitrate = 192000;

        /// <summary>
        /// Grace period in milliseconds, 180,000 ms being three minutes, added to a playlist
        /// entry's duration before the unregister timer fires; see SetUnregistDeviceTimer.
        /// </summary>
        private const double TimeOut = 180000.0;

        /// <summary>
        /// Resource counts a mobile player sees: one original plus the transcoded variants.
        /// GetObjectMetadata fills video indices 0 to 6, audio 0 to 3 and image 0 to 4, so changing
        /// a count means changing those switches and the matching branches of OpenResourceAsStream
        /// too.
        /// </summary>
        private const int videoResourceCount = 7;

        private const int musicResourceCount = 4;

        private const int photoResourceCount = 5;

        /// <summary>
        /// Item that last reported analytics. OpenResourceAsStream compares its file with the
        /// current one, so repeated requests for the same file report once, while switching to
        /// another file and back reports again.
        /// </summary>
        private static UPnPFileItem lastPlayed = null;

        /// <summary>
        /// One timer for the whole process, created by whichever constructor runs first. Its Tick
        /// is bound to that first item's handler, so later ticks call UnRegisterDevice on that item
        /// and raise PlaybackStopped with it as sender, whatever item armed the timer.
        /// </summary>
        private static DispatcherTimer unregistDeviceTimer = null;

        /// <summary>
        /// Item whose file last went through the third-party license check in OpenResourceAsStream.
        /// It is set before the check runs, so a second request for the same file skips the check
        /// and goes straight to the transcode.
        /// </summary>
        private static UPnPFileItem lastCheckedFile = null;

        /// <summary>
        /// Guard for the queued work items that re-run the license check with its dialog (last
        /// argument true). While it is set, a further limit hit queues work that finds the flag set
        /// and does nothing, so only one dialog check runs at a time from these items.
        /// </summary>
        private static bool isAdvertisingDialogShowing = false;

        /// <summary>
        /// Name of the last nmh.m3u8 request seen by the mobile-player transcode method. A request
        /// with a different name marks a new playlist and forces a fresh transcode, and an
        /// Endplaylist request that maps back to this name stops the running transcode.
        /// </summary>
        private static string strNSPFileName;

        /// <summary>
        /// Movies and TVShows make the thumbnail lookup try a poster first and choose which
        /// analytics event is sent. The URI constructor never sets it, so those items keep the
        /// enum's default value.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private DLNAStreamHelper.VideoType videoType;

        /// <summary>
        /// Drives nearly every switch in the class. The library constructor copies it from the file
        /// record; the URI constructor derives it from the prefix of the UPnP class.
        /// </summary>
        private NMediaLibrary.MediaKind mediaKind = NMediaLibrary.MediaKind.None;
        /// <summary>
        /// Per-index cache filled lazily by GetObjectMetadata. It is sized from ResourceCount when
        /// created and replaced whenever DLNAStreamHelper.IsForceGetMetadata is set.
        /// </summary>
        private IObjectMetadata[] m_metadatas;
        /// <summary>
        /// Cache for GetOriginalMetadata. That method edits this object in place, rewriting the
        /// MIME type, setting the art flag and adding a duration, so later readers see the adjusted
        /// values rather than the raw extraction.
        /// </summary>
        private IObjectMetadata originalMetadata;

        /// <summary>
        /// Builds an item from a library record; only file is required, and a null libAdapter falls
        /// back to the local library. The display name prefers the trimmed title and otherwise the
        /// trimmed file name, so a title made only of spaces counts as missing. Each construction
        /// copies the saved transcode resolution and type into DLNAStreamHelper and reruns
        /// AutoDetectTranscode, which changes the shared IsDLNATranscoding value seen by every
        /// item.
        /// </summary>
        public UPnPFileItem(NeroLibrary.File file, NeroLibrary.LibraryAdapter libAdapter, DLNAStreamHelper.VideoType type)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }

            this.videoType = type;

            this.file = file;

            this.Uri = file.Uri;
            this.DisplayName = (this.file.Title != null && !string.IsNullOrEmpty(this.file.Title.Trim()))
                ? this.file.Title.Trim()
                : this.file.FileName.Trim();
            // SpecifyKind only relabels the library times as UTC without shifting them, so the
            // stored values must already be UTC.
            this.ModificationTime = DateTime.SpecifyKind(
                this.file != null ? this.file.FileModificationTime : DateTime.MinValue, DateTimeKind.Utc);
            this.CreationTime = DateTime.SpecifyKind(
                this.file != null ? this.file.FileCreationTime : DateTime.MinValue, DateTimeKind.Utc);

            this.mediaKind = file.MediaKind;
            // Video, audio and image map to their UPnP item classes; anything else becomes
            // object.item.
            this.UPnPMediaClass = this.UPnPMediaClassFromFileObject(file);

            this.libraryAdapter = libAdapter;

            if (this.libraryAdapter == null)
            {
                this.libraryAdapter = MediaLibraries.LocalLibrary;
            }

            // These go into shared static state, so every item and the helper itself see the
            // values read by the most recently constructed item.
            DLNAStreamHelper.DLNATranscodeResolution = Settings.Default.TranscodeResolution;
            DLNAStreamHelper.DLNATranscodeType = Settings.Default.TranscodeType;

            // GetOriginalMetadata reads mediaKind to decide the HLS MIME rewrite, so mediaKind
            // must be assigned before this call.
            AutoDetectTranscode(this.GetOriginalMetadata(Uri), this.mediaKind);

            // The timer and the controller's playbackStopped subscription are set up once per
            // process; the null test keeps later items from adding duplicate handlers to the
            // static event.
            if (unregistDeviceTimer == null)
            {
                unregistDeviceTimer = new DispatcherTimer(DispatcherPriority.Background) { IsEnabled = false };
                unregistDeviceTimer.Tick += unregistDeviceTimer_Tick;
                DLNAPlayToDeviceController.playbackStopped += DLNAPlayToDeviceController_playbackStopped;
            }
        }

        /// <summary>
        /// Builds an item from a local file URI with no library record. Times come from the file
        /// system, and name, UPnP class and media kind from the extracted metadata. The kind
        /// follows the class prefix, compared without case, so object.item.videoItem.movie becomes
        /// Video and a missing class, object.item, becomes None. The same shared-state updates as
        /// in the library constructor follow.
        /// </summary>
        public UPnPFileItem(Uri localFileUri)
        {
            if (null == localFileUri)
            {
                throw new ArgumentNullException("localFileUri");
            }

            this.Uri = localFileUri;
            this.ModificationTime = System.IO.File.GetLastWriteTimeUtc(localFileUri.LocalPath);
            this.CreationTime = System.IO.File.GetCreationTimeUtc(localFileUri.LocalPath);

            // This read happens while mediaKind is still None, so the audio and video flags it
            // passes to IsHLS are both false. Unless playlist mode bypasses the cache, later calls
            // return this same adjusted object.
            IObjectMetadata originalMetadata = this.GetOriginalMetadata(localFileUri);
            this.DisplayName = this.DisplayNameFromLocalFile(originalMetadata);
            this.UPnPMediaClass = this.UPnPMediaClassFromLocalFileUri(originalMetadata);

            if (this.UPnPMediaClass.StartsWith("object.item.imageItem", StringComparison.OrdinalIgnoreCase))
            {
                this.mediaKind = NMediaLibrary.MediaKind.Image;
            }
            else if (this.UPnPMediaClass.StartsWith("object.item.audioItem", StringComparison.OrdinalIgnoreCase))
            {
                this.mediaKind = NMediaLibrary.MediaKind.Audio;
            }
            else if (this.UPnPMediaClass.StartsWith("object.item.videoItem", StringComparison.OrdinalIgnoreCase))
            {
                this.mediaKind = NMediaLibrary.MediaKind.Video;
            }
            else
            {
                this.mediaKind = NMediaLibrary.MediaKind.None;
            }

            DLNAStreamHelper.DLNATranscodeResolution = Settings.Default.TranscodeResolution;
            DLNAStreamHelper.DLNATranscodeType = Settings.Default.TranscodeType;

            AutoDetectTranscode(originalMetadata, this.mediaKind);

            if (unregistDeviceTimer == null)
            {
                unregistDeviceTimer = new DispatcherTimer(DispatcherPriority.Background) { IsEnabled = false };
                unregistDeviceTimer.Tick += unregistDeviceTimer_Tick;
                DLNAPlayToDeviceController.playbackStopped += DLNAPlayToDeviceController_playbackStopped;
            }
        }

        /// <summary>
        /// Timer callback; DispatcherTimer raises it on the dispatcher of the thread that created
        /// the timer.
        /// </summary>
        private void unregistDeviceTimer_Tick(object sender, EventArgs e)
        {
            this.UnRegisterDevice();
        }

        /// <summary>
        /// Ends the current play-to session. It notifies PlaybackStopped subscribers first, then,
        /// if the selected device is no longer available, moves the selection back to index 0 and
        /// unregisters that device by its id with braces removed, so "{1234}" becomes "1234".
        /// Finally it clears the unavailable and playing device ids and stops the timer, so a
        /// pending countdown cannot fire again.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "deviceId")]
        private void UnRegisterDevice()
        {
            if (PlaybackStopped != null)
            {
                PlaybackStopped(this, new EventArgs());
            }

            IUPnPManager manager = Olymp.Sdk.CompositionHelper.Default.Container.GetExportedValue<IUPnPManager>();
            IPlayToDeviceItem playtoDeviceItem = PlayToModel.Instance.SelectedItem;
            if (manager != null && playtoDeviceItem != null && !playtoDeviceItem.IsAvailable)
            {
                // playtoDeviceItem still holds the old selection, so its id stays usable after the
                // selected index changes.
                PlayToModel.Instance.SelectedIndex = 0;
                manager.UnregisterDevice(playtoDeviceItem.DeviceId.Trim(new char[] { '{', '}' }));
            }

            PlayToModel.Instance.UnavailableDeviceId = string.Empty;
            PlayToModel.Instance.CurrentPlayingDeviceId = string.Empty;

            if (unregistDeviceTimer != null)
            {
                unregistDeviceTimer.Stop();
            }
        }

        /// <summary>
        /// Static handler for the controller's playback-stopped event. After a ShutdownUPnP request
        /// has set IsUPnPShutdown, it unregisters the device id recorded then; in every case it
        /// clears both ids and stops the timer. This handler leaves IsUPnPShutdown as it is.
        /// </summary>
        private static void DLNAPlayToDeviceController_playbackStopped(object sender, EventArgs e)
        {
            if (DLNAStreamHelper.IsUPnPShutdown)
            {
                IUPnPManager manager = Olymp.Sdk.CompositionHelper.Default.Container.GetExportedValue<IUPnPManager>();
                if (manager != null)
                {
                    manager.UnregisterDevice(PlayToModel.Instance.UnavailableDeviceId.Trim(new char[] { '{', '}' }));
                }
            }

            PlayToModel.Instance.UnavailableDeviceId = string.Empty;
            PlayToModel.Instance.CurrentPlayingDeviceId = string.Empty;

            if (unregistDeviceTimer != null)
            {
                unregistDeviceTimer.Stop();
            }
        }

        /// <summary>
        /// Restarts the countdown. Stopping first discards any interval already running, so each
        /// call replaces the previous deadline rather than adding another. Example: an entry of
        /// 240,000 ms gives 240,000 + 180,000 = 420,000 ms before UnRegisterDevice runs. Before any
        /// constructor has created the timer this does nothing.
        /// </summary>
        private void SetUnregistDeviceTimer(double intervalTime)
        {
            if (unregistDeviceTimer != null)
            {
                unregistDeviceTimer.Stop();
                unregistDeviceTimer.Interval = TimeSpan.FromMilliseconds(intervalTime);
                unregistDeviceTimer.Start();
            }
        }

        /// <summary>
        /// Sets the shared DLNAStreamHelper.IsDLNATranscoding from the saved transcode type. Off
        /// and On set it directly. Auto always transcodes for a mobile receiver, asks
        /// IsNeedTranscode for a mobile player, and otherwise lets the UPnP manager judge from the
        /// device's protocol info; if the manager, the selected device or its protocol info is
        /// missing, it transcodes. While IsAutoDetectPlayingAgain is set the earlier decision is
        /// kept, and any other transcode type leaves it unchanged.
        /// </summary>
        public static void AutoDetectTranscode(IObjectMetadata metadata, NMediaLibrary.MediaKind mediaKindType)
        {
            if (DLNAStreamHelper.IsAutoDetectPlayingAgain)
            {
                return;
            }

            switch (DLNAStreamHelper.DLNATranscodeType)
            {
                case TranscodeType.Off:
                    DLNAStreamHelper.IsDLNATranscoding = false;
                    break;
                case TranscodeType.On:
                    DLNAStreamHelper.IsDLNATranscoding = true;
                    break;
                case TranscodeType.Auto:
                    if (DLNAStreamHelper.IsMobileReceiver(CommonSettings.Instance.DLNACurrentDeviceType))
                    {
                        DLNAStreamHelper.IsDLNATranscoding = true;
                    }
                    else if (DLNAStreamHelper.IsMobilePlayer(CommonSettings.Instance.DLNACurrentDeviceType))
                    {
                        DLNAStreamHelper.IsDLNATranscoding = DLNAStreamHelper.IsNeedTranscode(CommonSettings.Instance.DLNACurrentDeviceType, metadata, mediaKindType);
                    }
                    else
                    {
                        IUPnPManager manager = Olymp.Sdk.CompositionHelper.Default.Container.GetExportedValue<IUPnPManager>();
                        IPlayToDeviceItem item = PlayToModel.Instance.SelectedItem;
                        if (manager != null && item != null && item.IsAvailable)
                        {
                            // The manager can compare the device with the file's metadata only
                            // once the device's protocol info has been fetched.
                            if (manager.GetDeviceProtocolInfo(item.DeviceId))
                            {
                                DLNAStreamHelper.IsDLNATranscoding = manager.AutoDetectTranscoding(metadata, mediaKindType);
                            }
                            else
                            {
                                DLNAStreamHelper.IsDLNATranscoding = true;
                            }
                        }
                        else
                        {
                            DLNAStreamHelper.IsDLNATranscoding = true;
                        }
                    }

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shared flag read and set by the queued license-dialog work items; the setter writes only
        /// when the value changes.
        /// </summary>
        public static bool IsAdvertisingDialogShowing
        {
            get
            {
                return isAdvertisingDialogShowing;
            }

            set
            {
                if (isAdvertisingDialogShowing != value)
                {
                    isAdvertisingDialogShowing = value;
                }
            }
        }

        public Uri Uri
        {
            get;
            private set;
        }

        public string UPnPMediaClass
        {
            get;
            private set;
        }

        public string DisplayName
        {
            get;
            private set;
        }

        /// <summary>
        /// UTC time of the last change; the thumbnail query keys on it, and transcoded metadata
        /// copies it.
        /// </summary>
        public DateTime ModificationTime
        {
            get;
            private set;
        }

        /// <summary>
        /// UTC creation time, copied into FileCreationTime of every transcoded metadata object.
        /// </summary>
        protected DateTime CreationTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Ignores the requested size class and serves a thumbnail resized to width by height
        /// through the private overload below, using the item's own URI.
        /// </summary>
        public IStream OpenThumbnailAsStream(int width, int height, ThumbnailSize size)
        {
            return this.OpenThumbnailAsStream(width, height, this.Uri);
        }

        /// <summary>
        /// Finds a thumbnail for fileUri in this order: a movie or episode poster when the item is
        /// one, the library's large, exactly extracted thumbnail with lazy update, then the default
        /// picture for the media kind. The chosen picture is resized, to double size for a mobile
        /// player, so 160 by 160 becomes 320 by 320. A missing default picture gives null, and any
        /// exception is logged and also gives null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private IStream OpenThumbnailAsStream(int width, int height, Uri fileUri)
        {
            try
            {
                IStream iStream = null;
                switch (this.videoType)
                {
                    // Poster lookups use the library record's key, so they return this item's own
                    // poster even when fileUri names another file, as it does for playlist cover
                    // requests.
                    case DLNAStreamHelper.VideoType.Movies:
                        iStream = DLNAStreamHelper.GetMoviePoster(file.PKFile);
                        break;
                    case DLNAStreamHelper.VideoType.TVShows:
                        iStream = DLNAStreamHelper.GetEpisodePoster(file.PKFile);
                        break;
                    default:
                        break;
                }

                if (iStream != null)
                {
                    return iStream;
                }

                IMediaPath path = new Ellemex.Framework.SmmBasics.MediaPath(fileUri, false);
                // The query is keyed by the path's object id and the modification time, so a file
                // changed since its last thumbnail asks for a new one.
                IThumbnailQuery query = new ThumbnailQuery(
                    Ellemex.MediaLibrary.SmmComponents.PathMapper.GetObjectId(path), this.ModificationTime,
                    ThumbnailSize.Large, GmdsUpdate.Lazy, ThumbnailExtraction.Exact);
                System.IO.Stream stream = this.libraryAdapter.GlobalThumbnailProvider.GetThumbnailStream(query);
                if (stream == null)
                {
                    stream = this.OpenDefaultThumbnail();
                    if (null == stream)
                    {
                        return null;
                    }
                }

                // Wraps the managed stream as a COM IStream, the form ResizePhoto takes.
                iStream = new StreamAdapter(stream);

                IStream finalStream = null;

                if (DLNAStreamHelper.IsMobilePlayer(CommonSettings.Instance.DLNACurrentDeviceType))
                {
                    finalStream = DLNAStreamHelper.ResizePhoto(iStream, width * 2, height * 2);
                }
                else
                {
                    finalStream = DLNAStreamHelper.ResizePhoto(iStream, width, height);
                }

                return finalStream;
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
                return null;
            }
        }

        /// <summary>
        /// The default thumbnail of the item's media kind, from the application's resources. It
        /// names WPF types, so it stands apart from OpenThumbnailAsStream, which then also runs
        /// where WPF is missing.
        /// </summary>
        private System.IO.Stream OpenDefaultThumbnail()
        {
            StreamResourceInfo streamResInfo = null;

            // MediaKind.None and any kind without its own picture fall to the generic default
            // thumbnail.
            switch (this.mediaKind)
            {
                case NMediaLibrary.MediaKind.Audio:
                    streamResInfo = Application.GetResourceStream(ImageProvider.DefaultMusicThumbnailUri);
                    break;
                case NMediaLibrary.MediaKind.Video:
                    streamResInfo = Application.GetResourceStream(ImageProvider.DefaultVideoThumbnailUri);
                    break;
                case NMediaLibrary.MediaKind.Image:
                    streamResInfo = Application.GetResourceStream(ImageProvider.DefaultPhotoThumbnailUri);
                    break;
                default:
                    streamResInfo = Application.GetResourceStream(ImageProvider.DefaultThumbnailUri);
                    break;
            }

            return null == streamResInfo ? null : streamResInfo.Stream;
        }

        /// <summary>
        /// How many resources the item advertises. A mobile player gets the fixed count for its
        /// kind (7, 4 or 5, and 0 for any other kind). Any other device gets 1, or 2 when
        /// transcoding with the original included: IsDLNATranscoding true and
        /// IsIncludeOriginalResourceWhenTranscoding true give 1 + 1 = 2. The value follows the
        /// shared transcode state at the moment it is read.
        /// </summary>
        public int ResourceCount
        {
            get
            {
                if (DLNAStreamHelper.IsMobilePlayer(CommonSettings.Instance.DLNACurrentDeviceType))
                {
                    int count = 0;
                    switch (this.mediaKind)
                    {
                        case NMediaLibrary.MediaKind.Video:
                            count = UPnPFileItem.videoResourceCount;
                            break;
                        case NMediaLibrary.MediaKind.Audio:
                            count = UPnPFileItem.musicResourceCount;
                            break;
                        case NMediaLibrary.MediaKind.Image:
                            count = UPnPFileItem.photoResourceCount;
                            break;
                        default:
                            break;
                    }

                    return count;
                }
                else
                {
                    if (DLNAStreamHelper.IsDLNATranscoding)
                    {
                        return 1 + (CommonSettings.Instance.IsIncludeOriginalResourceWhenTranscoding ? 1 : 0);
                    }
                    else
                    {
                        return 1;
                    }
                }
            }
        }

        /// <summary>
        /// Reads only the MIME type of fileUri from the global metadata provider with lazy update.
        /// It returns null when the provider gives no metadata, the property is absent or not a
        /// string, or any exception is raised, which is logged.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private string GetMimeType(Uri fileUri)
        {
            DateTime lastWriteTime = System.IO.File.GetLastWriteTimeUtc(fileUri.LocalPath);
            IPropertyKey[] requestedPropertyKeys = new IPropertyKey[] { PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType) };

            try
            {
                MediaPath mediaPath = null;
                mediaPath = new MediaPath(fileUri, false);
                IObjectMetadata metadata = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataProvider.GetMetadata(mediaPath, requestedPropertyKeys, lastWriteTime, GmdsUpdate.Lazy);

                if (metadata != null)
                {
                    object val = metadata.GeneralMetadata.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType));
                    if (val != null)
                    {
                        return val as string;
                    }
                }
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }

            return null;
        }

        /// <summary>
        /// Maps a MIME type to a kind by its leading word, ignoring case: "video/mp4" gives Video
        /// and "Image/JPEG" gives Image. Null and any other prefix, such as
        /// "application/vnd.apple.mpegURL", give None, for which OpenM3U8PlaylistStream opens no
        /// stream.
        /// </summary>
        private NMediaLibrary.MediaKind GetMediaKind(string mimeType)
        {
            if (mimeType != null)
            {
                if (mimeType.StartsWith("image", StringComparison.OrdinalIgnoreCase))
                {
                    return NMediaLibrary.MediaKind.Image;
                }
                else if (mimeType.StartsWith("video", StringComparison.OrdinalIgnoreCase))
                {
                    return NMediaLibrary.MediaKind.Video;
                }
                else if (mimeType.StartsWith("audio", StringComparison.OrdinalIgnoreCase))
                {
                    return NMediaLibrary.MediaKind.Audio;
                }
            }

            return NMediaLibrary.MediaKind.None;
        }

        /// <summary>
        /// Serves requests from a mobile receiver in M3U playlist mode; in any other mode it
        /// returns null. Names are tested in order: playlist.m3u8 returns the playlist file from
        /// memory, ShutdownUPnP flags the selected device and returns null, Endplaylist ends the
        /// session and returns null, and any other name is looked up as a playlist entry. An entry
        /// is served as cover art, a resized image, an HLS stream, a progressive transcode or the
        /// original file. A name with no entry is opened as a file of the running HLS transcode.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")]
        [SuppressMessage("Microsoft.Performance", "CA1809:AvoidExcessiveLocals")]
        public IStream OpenM3U8PlaylistStream(string fileName, int index, double rotation)
        {   if(fileName == null) {
        return null;
        }
            IStream stream = null;

            if (DLNAStreamHelper.IsMobileReceiver(CommonSettings.Instance.DLNACurrentDeviceType) && CommonSettings.Instance.IsM3UPlaylist)
            {
                if (!fileName.IsNullOrEmpty() && fileName.Contains("playlist.m3u8"))
                {
                    stream = DLNAStreamHelper.OpenFileAsMemoryStream(DLNAPlaylistFile.PlaylistFilePath);
                    if (stream == null)
                    {
                        Trace.TraceInformation("OpenM3U8PlaylistStream return null\r\n");
                    }

                    return stream;
                }
                else if (!fileName.IsNullOrEmpty() && fileName.Contains("ShutdownUPnP"))
                {
                    // Unregist device
                    IUPnPManager manager = Olymp.Sdk.CompositionHelper.Default.Container.GetExportedValue<IUPnPManager>();
                    IPlayToDeviceItem playtoDeviceItem = PlayToModel.Instance.SelectedItem;
                    // The device is not unregistered here. It is flagged unavailable and its id
                    // recorded, so that DLNAPlayToDeviceController_playbackStopped can unregister
                    // it once IsUPnPShutdown is set, and the manager is told to drop its timer for
                    // the id. The selected item must be a PlayToDeviceItem for the cast to
                    // succeed.
                    if (manager != null && playtoDeviceItem != null)
                    {
                        ((PlayToDeviceItem)playtoDeviceItem).IsAvailable = false;
                        PlayToModel.Instance.UnavailableDeviceId = playtoDeviceItem.DeviceId;
                        PlayToModel.Instance.CurrentPlayingDeviceId = playtoDeviceItem.DeviceId;
                        manager.RemoveDeviceTimer(playtoDeviceItem.DeviceId.Trim(new char[] { '{', '}' }));
                    }

                    // From now on each entry request arms the unregister timer, and the
                    // controller's playbackStopped handler unregisters the recorded device.
                    DLNAStreamHelper.IsUPnPShutdown = true;
                }
                else if (!fileName.IsNullOrEmpty() && fileName.Contains("Endplaylist"))
                {
                    this.UnRegisterDevice();
                }
                else
                {
                    // Entries are looked up by name without extension: "track_2.mp3" gives the key
                    // "track_2". The name must contain a dot, since the text before the last dot
                    // is taken.
                    string currentIndexname = fileName;
                    int extensionPos = currentIndexname.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
                    string indexName = currentIndexname.Substring(0, extensionPos);

                    DLNAPlaylistFileInfo fileInfo;

                    DLNAPlaylistFile.PlaylistIndexToFiles.TryGetValue(indexName, out fileInfo);

                    if (fileInfo != null)
                    {
                        // A cover request is the entry name plus a .cov part; it is answered with
                        // a 300 by 300 thumbnail of the entry's file.
                        if (currentIndexname.Contains(".cov"))
                        {
                            Uri covUri = new Uri(fileInfo.FilePath);
                            return this.OpenThumbnailAsStream(300, 300, covUri);
                        }
                        else
                        {
                            // After a shutdown request, each entry served pushes the unregister
                            // deadline out to the entry's duration plus three minutes.
                            if (DLNAStreamHelper.IsUPnPShutdown)
                            {
                                this.SetUnregistDeviceTimer(fileInfo.Duration.TotalMilliseconds + TimeOut);
                            }

                            // Here Auto counts as transcoding, unlike AutoDetectTranscode, which
                            // can turn Auto into no transcoding.
                            bool isTranscode = false;
                            // An entry without a MIME type in the playlist data has it read from
                            // the file's own metadata instead.
                            string mimeType = fileInfo.MimeType;
                            if (mimeType.IsNullOrEmpty())
                            {
                                mimeType = this.GetMimeType(new Uri(fileInfo.FilePath));
                            }

                            NMediaLibrary.MediaKind mediaKind = this.GetMediaKind(mimeType);
                            switch (DLNAStreamHelper.DLNATranscodeType)
                            {
                                case TranscodeType.On:
                                case TranscodeType.Auto:
                                    isTranscode = true;
                                    break;
                                case TranscodeType.Off:
                                default:
                                    isTranscode = false;
                                    break;
                            }

                            switch (mediaKind)
                            {
                                case NMediaLibrary.MediaKind.Image:
                                    if (isTranscode)
                                    {
                                        stream = this.OpenTranscodedImageStream(fileInfo.FilePath, index);
                                    }
                                    else
                                    {
                                        stream = DLNAStreamHelper.OpenOriginalAsStream(fileInfo.FilePath);
                                    }

                                    break;
                                case NMediaLibrary.MediaKind.Audio:
                                    if (isTranscode)
                                    {
                                        // The HLS branch reuses a running transcode when it is
                                        // already for this file, comparing paths without case, and
                                        // serves path + ".m3u8". Otherwise it checks the license,
                                        // stops the running transcode, resets the temp folder
                                        // named after the file, starts a new transcode and serves
                                        // its playlist.
                                        if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, true, isTranscode, false, false))
                                        {
                                            if (DLNAStreamHelper.IsHLSTranscoding && string.Compare(fileInfo.FilePath, DLNAStreamHelper.StreamFilePath, true) == 0)
                                            {
                                                string m3u8FileName = fileInfo.FilePath + ".m3u8";
                                                stream = DLNAStreamHelper.OpenTranscodeHLSStream(m3u8FileName);
                                            }
                                            else
                                            {
                                                DLNAAudioTranscodeStreamType transcodeType = CommonSettings.Instance.DLNAAudioTranscodeStreamType;

                                                // Check trasncode license
                                                if (TranscodeLimitationCheckHelper.CheckTranscodeLicenseLimitation(transcodeType.ToString(), new List<Uri>() { new Uri(fileInfo.FilePath) }, false))
                                                {
                                                    if (LicenseLimited != null)
                                                    {
                                                        int substringIndex = 0;
                                                        // The number after the last underscore of the index
                                                        // name becomes the event's index: "track_12" gives
                                                        // 12, and a name with no underscore is parsed whole.
                                                        // Text that is not a number raises no event, and the
                                                        // request returns null either way.
                                                        if (int.TryParse(indexName.Substring((indexName.LastIndexOf('_') + 1), indexName.Length - indexName.LastIndexOf('_') - 1), out substringIndex))
                                                        {
                                                            LicenseLimited(this, new DLNACheckLicenseEventArgs(fileInfo.FilePath, substringIndex, false));
                                                        }
                                                    }

                                                    return null;
                                                }

                                                // Only one HLS transcode runs at a time, so the old
                                                // one stops before its temp folder is reset for the
                                                // new file.
                                                DLNAStreamHelper.StopHLSTranscode();
                                                string fullName = fileInfo.FilePath;
                                                // The folder name is the file name without directory
                                                // or extension: "D:\media\song.flac" gives "song". A
                                                // path with no backslash, or an empty name, leaves
                                                // stream null.
                                                int pos = fullName.LastIndexOf("\\", StringComparison.OrdinalIgnoreCase);
                                                if (pos < 0)
                                                {
                                                    break;
                                                }

                                                int extPos = fullName.Length;
                                                extPos = fullName.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
                                                string name = fullName.Substring(pos + 1, extPos - pos - 1);
                                                if (name.IsNullOrEmpty())
                                                {
                                                    break;
                                                }

                                                // If the temp folder cannot be reset, the shared
                                                // IsError flag is set and no stream is returned.
                                                if (DLNAStreamHelper.ResetStreamingTempFolder(name, fileInfo.Duration))
                                                {
                                                    DLNAStreamHelper.StartHLSTranscode(new Uri(fullName), DLNAStreamHelper.DLNATranscodeResolution, false, fileInfo.Duration, index, rotation);
                                                    string m3u8FileName = fileInfo.FilePath + ".m3u8";
                                                    stream = DLNAStreamHelper.OpenTranscodeHLSStream(m3u8FileName);
                                                    // Recorded after the stream opens, so the next
                                                    // request for the same file takes the reuse branch
                                                    // above.
                                                    DLNAStreamHelper.StreamFilePath = fileInfo.FilePath;
                                                }
                                                else
                                                {
                                                    DLNAStreamHelper.IsError = true;
                                                    return null;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Without HLS, audio transcodes to the configured
                                            // audio type as one progressive stream, using freshly
                                            // extracted metadata rather than the item's cache.
                                            Uri uri = new Uri(fileInfo.FilePath);

                                            // Check trasncode license
                                            DLNAAudioTranscodeStreamType transcodeType = CommonSettings.Instance.DLNAAudioTranscodeStreamType;
                                            if (TranscodeLimitationCheckHelper.CheckTranscodeLicenseLimitation(transcodeType.ToString(), new List<Uri>() { new Uri(uri.LocalPath) }, false))
                                            {
                                                if (LicenseLimited != null)
                                                {
                                                    int substringIndex = 0;
                                                    if (int.TryParse(indexName.Substring((indexName.LastIndexOf('_') + 1), indexName.Length - indexName.LastIndexOf('_') - 1), out substringIndex))
                                                    {
                                                        LicenseLimited(this, new DLNACheckLicenseEventArgs(fileInfo.FilePath, substringIndex, false));
                                                    }
                                                }

                                                return null;
                                            }

                                            stream = OpenTranscodedMusicStream(CommonSettings.Instance.DLNAAudioTranscodeStreamType, uri, this.ForceGetObjectMetadata(uri, mediaKind));
                                        }
                                    }
                                    else
                                    {
                                        stream = DLNAStreamHelper.OpenOriginalAsStream(fileInfo.FilePath);
                                    }

                                    break;
                                case NMediaLibrary.MediaKind.Video:
                                    if (isTranscode)
                                    {
                                        // Video follows the same HLS steps as audio, with the
                                        // video-kind flags passed to IsHLS and the configured
                                        // video type used for the license check.
                                        if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, false, false, true, isTranscode))
                                        {
                                            if (DLNAStreamHelper.IsHLSTranscoding && string.Compare(fileInfo.FilePath, DLNAStreamHelper.StreamFilePath, true) == 0)
                                            {
                                                string m3u8FileName = fileInfo.FilePath + ".m3u8";
                                                stream = DLNAStreamHelper.OpenTranscodeHLSStream(m3u8FileName);
                                            }
                                            else
                                            {
                                                DLNAVideoTranscodeStreamType transcodeType = CommonSettings.Instance.DLNAVideoTranscodeStreamType;

                                                // Check trasncode license
                                                if (TranscodeLimitationCheckHelper.CheckTranscodeLicenseLimitation(transcodeType.ToString(), new List<Uri>() { new Uri(fileInfo.FilePath) }, false))
                                                {
                                                    if (LicenseLimited != null)
                                                    {
                                                        int substringIndex = 0;
                                                        if (int.TryParse(indexName.Substring((indexName.LastIndexOf('_') + 1), indexName.Length - indexName.LastIndexOf('_') - 1), out substringIndex))
                                                        {
                                                            LicenseLimited(this, new DLNACheckLicenseEventArgs(fileInfo.FilePath, substringIndex, true));
                                                        }
                                                    }

                                                    return null;
                                                }

                                                DLNAStreamHelper.StopHLSTranscode();
                                                string fullName = fileInfo.FilePath;
                                                int pos = fullName.LastIndexOf("\\", StringComparison.OrdinalIgnoreCase);
                                                if (pos < 0)
                                                {
                                                    break;
                                                }

                                                int extPos = fullName.Length;
                                                extPos = fullName.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
                                                string name = fullName.Substring(pos + 1, extPos - pos - 1);
                                                if (name.IsNullOrEmpty())
                                                {
                                                    break;
                                                }

                                                if (DLNAStreamHelper.ResetStreamingTempFolder(name, fileInfo.Duration))
                                                {
                                                    DLNAStreamHelper.StartHLSTranscode(new Uri(fullName), DLNAStreamHelper.DLNATranscodeResolution, true, fileInfo.Duration, index, rotation);
                                                    string m3u8FileName = fileInfo.FilePath + ".m3u8";
                                                    stream = DLNAStreamHelper.OpenTranscodeHLSStream(m3u8FileName);
                                                    DLNAStreamHelper.StreamFilePath = fileInfo.FilePath;
                                                }
                                                else
                                                {
                                                    DLNAStreamHelper.IsError = true;
                                                    return null;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Without HLS, video is always transcoded as AVC at
                                            // the shared resolution, whatever video type is
                                            // configured, and the license is checked for AVC.
                                            Uri uri = new Uri(fileInfo.FilePath);

                                            // Check trasncode license
                                            DLNAVideoTranscodeStreamType transcodeType = DLNAVideoTranscodeStreamType.AVC;
                                            if (TranscodeLimitationCheckHelper.CheckTranscodeLicenseLimitation(transcodeType.ToString(), new List<Uri>() { new Uri(uri.LocalPath) }, false))
                                            {
                                                if (LicenseLimited != null)
                                                {
                                                    int substringIndex = 0;
                                                    if (int.TryParse(indexName.Substring((indexName.LastIndexOf('_') + 1), indexName.Length - indexName.LastIndexOf('_') - 1), out substringIndex))
                                                    {
                                                        LicenseLimited(this, new DLNACheckLicenseEventArgs(fileInfo.FilePath, substringIndex, true));
                                                    }
                                                }

                                                return null;
                                            }

                                            stream = OpenTranscodedVideoStream(DLNAVideoTranscodeStreamType.AVC, DLNAStreamHelper.DLNATranscodeResolution, uri, this.ForceGetObjectMetadata(uri, mediaKind));
                                        }
                                    }
                                    else
                                    {
                                        stream = DLNAStreamHelper.OpenOriginalAsStream(fileInfo.FilePath);
                                    }

                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // No entry matched, so the name is treated as a playlist or segment file
                        // of the running HLS transcode.
                        stream = DLNAStreamHelper.OpenTranscodeHLSStream(fileName);
                    }

                    return stream;
                }
            }

            // Every path that reaches this point leaves stream null: ShutdownUPnP, Endplaylist, or
            // a device outside playlist mode.
            if (stream == null)
            {
                Trace.TraceInformation("OpenResourceAsStream return null\r\n");
            }

            return stream;
        }

        /// <summary>
        /// Serves HLS requests from a mobile player for this item's own file. flag stays -1 unless
        /// the license refuses the transcode, when it becomes 1 and null is returned. The first
        /// character of the request name carries the variant: for images it picks the resize box,
        /// and for audio and video 4, 5 and 6 choose Performance, Middle and Quality, anything else
        /// Middle. A new transcode starts only when this file is not the one streaming, no segment
        /// is open, or a new playlist name arrived; otherwise the name opens a segment of the
        /// running transcode.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "index")]
        [SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId = "flag")]
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "3#")]
        public IStream OpenNeroMobileTranscodeStream(int index, string fileName, double rotation, out int flag)
        {
            flag = -1;
            if (fileName == null)
            {
                return null;
            }

            IStream stream = null;

            bool isNewPlaylist = false;
            // Remembers the playlist name. A stored "a_nmh.m3u8" followed by "b_nmh.m3u8" marks a
            // new playlist, because the new name does not contain the old one.
            if (fileName.Contains("nmh.m3u8"))
            {
                if (!strNSPFileName.IsNullOrEmpty() && !fileName.Contains(strNSPFileName))
                {
                    isNewPlaylist = true;
                }

                strNSPFileName = fileName;
            }

            // An Endplaylist name for the current playlist stops the transcode:
            // "a_Endplaylist.m3u8" becomes "a_nmh.m3u8", which contains the stored name. Every
            // Endplaylist request returns null.
            if (fileName.Contains("Endplaylist"))
            {
                if (strNSPFileName != null && fileName.Replace("Endplaylist", "nmh").Contains(strNSPFileName))
                {
                    DLNAStreamHelper.StopHLSTranscode();
                    return null;
                }

                return null;
            }

            switch (mediaKind)
            {
                case NMediaLibrary.MediaKind.Image:
                    // resType stays 0, which keeps the largest 4096 box, unless the path has a
                    // backslash and a non-empty base name. Then the first character of fileName
                    // must be a digit: "3…" selects the 1920 by 1080 box.
                    int resType = 0;
                    string fullName = this.Uri.LocalPath;
                    int pos = fullName.LastIndexOf("\\", StringComparison.OrdinalIgnoreCase);
                    int extPos;
                    if (pos >= 0)
                    {
                        extPos = fullName.Length;
                        extPos = fullName.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
                        string name = fullName.Substring(pos + 1, extPos - pos - 1);
                        if (!name.IsNullOrEmpty())
                        {
                            resType = Convert.ToInt32(fileName.Substring(0, 1), CultureInfo.InvariantCulture);
                        }
                    }

                    stream = this.OpenTranscodedImageStream(this.Uri.LocalPath, resType);
                    break;
                case NMediaLibrary.MediaKind.Audio:
                case NMediaLibrary.MediaKind.Video:
                    // Duration in seconds from the metadata: 0 without metadata and -1 without any
                    // duration property. It is truncated to whole seconds below, so 93.7 becomes
                    // 93.
                    double duration = this.GetDurationFromLocalFile(this.GetOriginalMetadata(this.Uri));
                    bool isMusic = false;
                    if (this.mediaKind == NMediaLibrary.MediaKind.Audio)
                    {
                        isMusic = true;
                    }

                    // Paths are compared without case. A new playlist name restarts the transcode
                    // even for the file already streaming.
                    if (string.Compare(this.Uri.LocalPath, DLNAStreamHelper.StreamFilePath, true) != 0 || DLNAStreamHelper.StreamSegment == null || isNewPlaylist)
                    {
                        bool isLicenseLimited = false;
                        string profileType = DLNAVideoTranscodeStreamType.AVC.ToString();
                        if (isMusic)
                        {
                            profileType = DLNAAudioTranscodeStreamType.LCAACTTS.ToString();
                        }

                        // Check trasncode license
                        isLicenseLimited = TranscodeLimitationCheckHelper.CheckTranscodeLicenseLimitation(profileType, new List<Uri>() { new Uri(this.Uri.LocalPath) }, false);
                        // A refused license queues a background re-check that shows the dialog,
                        // skipped while one is showing, and reports flag 1 at once without waiting
                        // for that re-check.
                        if (isLicenseLimited)
                        {
                            SimpleTaskThreadPool.QueueUserWorkItem(() =>
                            {
                                if (!IsAdvertisingDialogShowing)
                                {
                                    IsAdvertisingDialogShowing = true;
                                    isLicenseLimited = TranscodeLimitationCheckHelper.CheckTranscodeLicenseLimitation(profileType, new List<Uri>() { new Uri(this.Uri.LocalPath) }, true);
                                    IsAdvertisingDialogShowing = false;
                                }
                            });

                            flag = 1; // 1 is license limit
                            return null;
                        }

                        // The running transcode stops before the temp folder is reset for this
                        // file.
                        DLNAStreamHelper.StopHLSTranscode();
                        string localPath = this.Uri.LocalPath;
                        int separatorPos = localPath.LastIndexOf("\\", StringComparison.OrdinalIgnoreCase);
                        if (separatorPos >= 0)
                        {
                            int extensionPos = localPath.Length;
                            extensionPos = localPath.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
                            string name = localPath.Substring(separatorPos + 1, extensionPos - separatorPos - 1);
                            if (!name.IsNullOrEmpty())
                            {
                                if (DLNAStreamHelper.ResetStreamingTempFolder(name, TimeSpan.FromSeconds((long)duration)))
                                {
                                    // The first character serves both as the resolution and as the
                                    // index given to StartHLSTranscode: "5…" gives Middle and
                                    // index 5.
                                    int resolution = Convert.ToInt32(fileName.Substring(0, 1), CultureInfo.InvariantCulture);
                                    TranscodeResolution resolutionType = TranscodeResolution.Middle;
                                    switch (resolution)
                                    {
                                        case 4:
                                            resolutionType = TranscodeResolution.Performance;
                                            break;
                                        case 5:
                                            resolutionType = TranscodeResolution.Middle;
                                            break;
                                        case 6:
                                            resolutionType = TranscodeResolution.Quality;
                                            break;
                                    }

                                    // The third argument is true for video and false for music.
                                    DLNAStreamHelper.StartHLSTranscode(new Uri(localPath), resolutionType, isMusic == true ? false : true, TimeSpan.FromSeconds((long)duration), resolution, rotation);
                                    string m3u8FileName = this.Uri.LocalPath + ".m3u8";
                                    stream = DLNAStreamHelper.OpenTranscodeHLSStream(m3u8FileName);
                                    DLNAStreamHelper.StreamFilePath = this.Uri.LocalPath;
                                }
                                else
                                {
                                    DLNAStreamHelper.IsError = true;
                                    return null;
                                }
                            }
                        }
                    }
                    else
                    {
                        stream = DLNAStreamHelper.OpenTranscodeHLSStream(fileName);
                    }

                    break;
                default:
                    break;
            }

            return stream;
        }

        /// <summary>
        /// Entry point for a renderer's request for resource index of this item. It holds
        /// DLNAStreamHelper.StreamingLock throughout, so openings through this method never
        /// overlap, and returns null at once after playback has stopped. It then checks the HD
        /// decode license for large video, reports analytics and reads the rotation. Playlist mode
        /// goes to OpenM3U8PlaylistStream, a mobile player to the HLS method or index-based
        /// variants, and other devices to the original or transcoded stream as GetIsTranscoded
        /// describes. flag becomes 1 only when a mobile player's transcode is refused by the
        /// license.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")]
        [SuppressMessage("Microsoft.Performance", "CA1809:AvoidExcessiveLocals")]
        public IStream OpenResourceAsStream(int index, string fileName, out int flag)
        {
            lock (DLNAStreamHelper.StreamingLock)
            {
                flag = -1;
                Trace.TraceInformation("Open resouce as stream index = {0} file name {1} time = {2} transcoding {3}", index, fileName, DateTime.Now.ToString(CultureInfo.InvariantCulture), DLNAStreamHelper.IsDLNATranscoding.ToString());
                // The stopped flag is read inside the lock, so a request that waited for the lock
                // still sees a stop that happened in the meantime.
                if (DLNAStreamHelper.IsPlaybackStopped)
                {
                    Trace.TraceInformation("HLS IsPlaybackStopped, stream null");
                    return null;
                }

                // analyze HD video
                if (this.mediaKind == NMediaLibrary.MediaKind.Video)
                {
                    // Items without a library record are always checked. With a record, the width
                    // must exceed 1920 and the height 1080, so 3840 by 2160 is checked and 2560 by
                    // 1080 is not.
                    if (this.file == null || this.file.Width > 1920 && this.file.Height > 1080)
                    {
                        bool isLimited = false;
                        try
                        {
                            // The limitation query runs inside an advertising session with retry.
                            // A timeout is logged and leaves isLimited false, so the request
                            // continues.
                            using (var session = AdvertisingSessionWrapper.Create())
                            {
                                session.PrepareOnRetry()
                                    .Monitor(() =>
                                    {
                                         isLimited = !LicenseHelper.GetLimitation(LicenseLimitationId.LID_DTSMG_HD_DECODE_ENABLED, GetLimitation_Flag.LF_ViewLimitation);
                                    });
                            }
                        }
                        catch (TimeoutException e)
                        {
                            Trace.TraceWarning("Timeout in AdvertisingSessionWrapper: {0}", e.ToString());
                        }

                        if (isLimited)
                        {
                            return null;
                        }
                    }
                }

                // Analytics run only when data collection is allowed.
                if (GAnalyticsHelper.CanCollectData)
                {
                    // Reports once per change of file: requests for A, A, B, A report A, B, A. Two
                    // items without a library record compare equal here, so only the first of them
                    // reports.
                    if (lastPlayed == null || (lastPlayed != null && this.file != lastPlayed.file))
                    {
                        lastPlayed = this;

                        switch (this.mediaKind)
                        {
                            case NMediaLibrary.MediaKind.Audio:
                                GAnalyticsHelper.TrackEvent("Streaming", "General", "Streaming Overall", "Streaming Music", "Streaming music file");
                                break;

                            case NMediaLibrary.MediaKind.Video:
                                try
                                {
                                    List<string> allVideoCodecs = new List<string>();
                                    bool is10BitAVC = false;

                                    IPropertyKey[] requestedPropertyKeys = new IPropertyKey[] { PropertyKeyFactory.Create(PredefinedPropertyKey.StreamType), PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), PropertyKeyFactory.Create(ExtendedPropertyKey.BitDepth) };
                                    DateTime lastWriteTime = System.IO.File.GetLastWriteTimeUtc(this.Uri.LocalPath);

                                    MediaPath mediaPath = null;
                                    mediaPath = new MediaPath(this.Uri, false);
                                    IObjectMetadata videoMetadata = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataProvider.GetMetadata(mediaPath, requestedPropertyKeys, lastWriteTime, GmdsUpdate.Lazy);

                                    if (videoMetadata != null)
                                    {
                                        // Codecs of every video stream are gathered, and any video
                                        // stream with a bit depth of 10 marks the file as 10-bit.
                                        for (int i = 0; i < videoMetadata.StreamCount; i++)
                                        {
                                            IPropertyContainer pc = videoMetadata.GetStreamMetadata(i);

                                            if ((pc.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.StreamType)) as string).Equals("VIDEO", StringComparison.OrdinalIgnoreCase))
                                            {
                                                object codec = pc.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType));
                                                if (codec != null)
                                                {
                                                    allVideoCodecs.Add((string)codec);
                                                }

                                                object bitDepth = pc.TryGetObject(PropertyKeyFactory.Create(ExtendedPropertyKey.BitDepth));
                                                if (bitDepth != null && (int)bitDepth == 10)
                                                {
                                                    is10BitAVC = true;
                                                }
                                            }
                                        }
                                    }

                                    // Only the first matching branch sends an event, so a file
                                    // with both H.264 and VP9 streams reports as H.264, and 10-bit
                                    // counts only together with H.264. The last branch labels by
                                    // the first codec found: a first codec of MPEG2 gives
                                    // "Streaming MPEG2".
                                    if (allVideoCodecs.Any(item => string.Compare(item, "MPEG4_H264", StringComparison.OrdinalIgnoreCase) == 0) && is10BitAVC)
                                    {
                                        GAnalyticsHelper.TrackEvent("Streaming", "General", "Streaming Overall", "Streaming 10bit AVC");
                                    }
                                    else if (allVideoCodecs.Any(item => string.Compare(item, "MPEG4_H264", StringComparison.OrdinalIgnoreCase) == 0))
                                    {
                                        GAnalyticsHelper.TrackEvent("Streaming", "General", "Streaming Overall", "Streaming H.264");
                                    }
                                    else if (allVideoCodecs.Any(item => string.Compare(item, "VP8", StringComparison.OrdinalIgnoreCase) == 0))
                                    {
                                        GAnalyticsHelper.TrackEvent("Streaming", "General", "Streaming Overall", "Streaming VP8/WEBM");
                                    }
                                    else if (allVideoCodecs.Any(item => string.Compare(item, "VP9", StringComparison.OrdinalIgnoreCase) == 0))
                                    {
                                        GAnalyticsHelper.TrackEvent("Streaming", "General", "Streaming Overall", "Streaming VP9/WEBM");
                                    }
                                    else if (allVideoCodecs.Any(item => string.Compare(item, "MPEGH_H265", StringComparison.OrdinalIgnoreCase) == 0))
                                    {
                                        GAnalyticsHelper.TrackEvent("Streaming", "General", "Streaming Overall", "Streaming H.265");
                                    }
                                    else
                                    {
                                        string foundFormat = allVideoCodecs.ElementAt(0);
                                        string eventLabel = "Streaming [Video format]";
                                        eventLabel = eventLabel.Replace("[Video format]", foundFormat);
                                        GAnalyticsHelper.TrackEvent("Streaming", "General", "Streaming Overall", "Streaming other video formats", eventLabel);
                                    }

                                    if (this.videoType == DLNAStreamHelper.VideoType.TVShows)
                                    {
                                        GAnalyticsHelper.TrackEvent("Streaming", "General", "Streaming Overall", "Streaming TV Shows");
                                    }
                                    else if (this.videoType == DLNAStreamHelper.VideoType.Movies)
                                    {
                                        GAnalyticsHelper.TrackEvent("Streaming", "General", "Streaming Overall", "Streaming movies");
                                    }

                                    // Both dimensions must exceed 4096 by 2160 for this event.
                                    if (this.file != null && this.file.Width > 4096 && this.file.Height > 2160)
                                    {
                                        // 8K video
                                        GAnalyticsHelper.TrackLevelTwoEvent("Streaming", "Streaming Overall", "Streaming 8K video");
                                    }
                                }
                                catch (Exception e)
                                {
                                    MHStackTrace.Instance.Trace(e);
                                }

                                break;

                            case NMediaLibrary.MediaKind.Image:
                                GAnalyticsHelper.TrackEvent("Streaming", "General", "Streaming Overall", "Streaming Photo");
                                break;

                            default:
                                break;
                        }
                    }
                }

                // rotation stays 0 unless a video stream carries a Rotation value; with several
                // such streams the last one wins. A nonzero rotation sends video to the timeline
                // transcoder below.
                double rotation = 0.0;

                IStream stream = null;
                IObjectMetadata metadata = null;
                if (metadata == null)
                {
                    // Original metadata, used for the rotation and passed on to the transcoders.
                    metadata = this.GetOriginalMetadata(this.Uri);
                }

                if (metadata != null)
                {
                    for (int i = 0; i < metadata.StreamCount; i++)
                    {
                        IPropertyContainer pc = metadata.GetStreamMetadata(i);
                        string type = pc.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.StreamType)) as string;
                        if (type != null && type.Equals("VIDEO", StringComparison.OrdinalIgnoreCase))
                        {
                            object val = pc.TryGetObject(PropertyKeyFactory.Create(ExtendedPropertyKey.Rotation));
                            if (val != null)
                            {
                                rotation = (double)val;
                            }
                        }
                    }
                }

                // Playlist mode takes every request before any mobile-player handling.
                if (DLNAStreamHelper.IsMobileReceiver(CommonSettings.Instance.DLNACurrentDeviceType) && CommonSettings.Instance.IsM3UPlaylist)
                {
                    stream = this.OpenM3U8PlaylistStream(fileName, index, rotation);
                    return stream;
                }

                if (DLNAStreamHelper.IsMobilePlayer(CommonSettings.Instance.DLNACurrentDeviceType))
                {
                    // Names containing .m3u8 or segmentFile are HLS requests for this item's own
                    // file, and flag can become 1 there.
                    if (fileName.Contains(".m3u8") || fileName.Contains("segmentFile"))
                    {
                        stream = this.OpenNeroMobileTranscodeStream(index, fileName, rotation, out flag);
                    }
                    else
                    {
                        // Index 0 is the original file, and positive indices select the variants
                        // GetObjectMetadata describes for a mobile player.
                        if (index > 0)
                        {
                            switch (mediaKind)
                            {
                                case NMediaLibrary.MediaKind.Video:
                                    // Rotated video goes through a slideshow timeline, whose
                                    // encoding entry GetTimelineStream picks from index.
                                    if (rotation != 0)
                                    {
                                        stream = GetTimelineStream(index, this.Uri);
                                    }
                                    else
                                    {
                                        // A refused MPEG-2 license queues the dialog re-check and
                                        // reports flag 1 without transcoding, as in the mobile HLS
                                        // path.
                                        bool isLimited = TranscodeLimitationCheckHelper.CheckTranscodeLicenseLimitation(DLNAVideoTranscodeStreamType.MPEG2.ToString(), new List<Uri>() { new Uri(this.Uri.LocalPath) }, false);
                                        if (isLimited)
                                        {
                                            SimpleTaskThreadPool.QueueUserWorkItem(() =>
                                            {
                                                if (!IsAdvertisingDialogShowing)
                                                {
                                                    IsAdvertisingDialogShowing = true;
                                                    isLimited = TranscodeLimitationCheckHelper.CheckTranscodeLicenseLimitation(DLNAVideoTranscodeStreamType.MPEG2.ToString(), new List<Uri>() { new Uri(this.Uri.LocalPath) }, true);
                                                    IsAdvertisingDialogShowing = false;
                                                }
                                            });

                                            flag = 1; // 1 is license limit
                                            return null;
                                        }

                                        // Indices 1, 2 and 3 give MPEG-2 at Performance, Middle
                                        // and Quality; any other index leaves stream null.
                                        switch (index)
                                        {
                                            case 1:
                                                stream = OpenTranscodedVideoStream(DLNAVideoTranscodeStreamType.MPEG2, TranscodeResolution.Performance, this.Uri, metadata);
                                                break;
                                            case 3:
                                                stream = OpenTranscodedVideoStream(DLNAVideoTranscodeStreamType.MPEG2, TranscodeResolution.Quality, this.Uri, metadata);
                                                break;
                                            case 2:
                                                stream = OpenTranscodedVideoStream(DLNAVideoTranscodeStreamType.MPEG2, TranscodeResolution.Middle, this.Uri, metadata);
                                                break;
                                            default:
                                                break;
                                        }
                                    }

                                    break;
                                case NMediaLibrary.MediaKind.Audio:
                                    // Index 2 gives LPCM, and every other positive index gives the
                                    // PCM wave profile of MPGAINASF.
                                    DLNAAudioTranscodeStreamType type = DLNAAudioTranscodeStreamType.LPCM;
                                    if (index == 2)
                                    {
                                        type = DLNAAudioTranscodeStreamType.LPCM;
                                    }
                                    else
                                    {
                                        type = DLNAAudioTranscodeStreamType.MPGAINASF;
                                    }

                                    // The license is checked for the chosen type; a refusal again
                                    // queues the dialog re-check and reports flag 1.
                                    bool isLicenseLimited = TranscodeLimitationCheckHelper.CheckTranscodeLicenseLimitation(type.ToString(), new List<Uri>() { new Uri(this.Uri.LocalPath) }, false);
                                    if (isLicenseLimited)
                                    {
                                        SimpleTaskThreadPool.QueueUserWorkItem(() =>
                                        {
                                            if (!IsAdvertisingDialogShowing)
                                            {
                                                IsAdvertisingDialogShowing = true;
                                                isLicenseLimited = TranscodeLimitationCheckHelper.CheckTranscodeLicenseLimitation(type.ToString(), new List<Uri>() { new Uri(this.Uri.LocalPath) }, true);
                                                IsAdvertisingDialogShowing = false;
                                            }
                                        });

                                        flag = 1; // 1 is license limit
                                        return null;
                                    }

                                    stream = OpenTranscodedMusicStream(type, this.Uri, metadata);
                                    break;
                                case NMediaLibrary.MediaKind.Image:
                                    stream = this.OpenTranscodedImageStream(this.Uri.LocalPath, index);
                                    break;
                                default:
                                    break;
                            }
                        }
                        else
                        {
                            // Index 0, or any negative index, streams the original file unchanged.
                            stream = DLNAStreamHelper.OpenOriginalAsStream(this.Uri.LocalPath);
                        }
                    }

                    return stream;
                }
                else if (DLNAStreamHelper.IsDLNATranscoding == false)
                {
                    // Open Original Resource Stream => Device support
                    stream = DLNAStreamHelper.OpenOriginalAsStream(this.Uri.LocalPath);
                }
                else if (CommonSettings.Instance.IsIncludeOriginalResourceWhenTranscoding && index == 1)
                {
                    // Open Original Resource Stream
                    stream = DLNAStreamHelper.OpenOriginalAsStream(this.Uri.LocalPath);
                }
                else
                {
                    // Open Transcode Resource Stream, support IsIncludeOriginalResourceWhenTranscoding mode
                    switch (this.mediaKind)
                    {
                        // Images are resized into the box GetTranscodedImageResolution derives
                        // from the shared resolution.
                        case NMediaLibrary.MediaKind.Image:
                            stream = this.OpenTranscodedImageStream(this.Uri.LocalPath, index);
                            break;
                        case NMediaLibrary.MediaKind.Audio:
                            // An HLS-capable device asks for the playlist or a segment by name,
                            // served from the running transcode.
                            if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, true, DLNAStreamHelper.IsDLNATranscoding, false, false))
                            {
                                stream = DLNAStreamHelper.OpenTranscodeHLSStream(fileName);
                                break;
                            }

                            bool is3rdPartyForLicenseLimited = false;
                            // The third-party license check runs once per change of file and only
                            // while the controller has not yet checked the license. A refusal, or
                            // a transcode that yields no stream, shows the error box and returns
                            // null.
                            if (lastCheckedFile == null || (lastCheckedFile != null && this.file != lastCheckedFile.file))
                            {
                                if (!DLNAPlayToDeviceController.IsLicenseChecked)
                                {
                                    lastCheckedFile = this;
                                    is3rdPartyForLicenseLimited = TranscodeLimitationCheckHelper.CheckTranscodeLicenseLimitation(CommonSettings.Instance.DLNAAudioTranscodeStreamType.ToString(), new List<Uri>() { new Uri(this.Uri.LocalPath) }, true);
                                }
                            }

                            if (is3rdPartyForLicenseLimited)
                            {
                                stream = null;
                            }
                            else
                            {
                                stream = OpenTranscodedMusicStream(CommonSettings.Instance.DLNAAudioTranscodeStreamType, this.Uri, metadata);
                            }

                            if (stream == null)
                            {
                                DLNAStreamHelper.ShowErrorMessageBox();
                            }

                            break;
                        case NMediaLibrary.MediaKind.Video:
                            // Segment names are served from the HLS transcode even when the device
                            // is not reported as HLS-capable.
                            if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, false, false, true, DLNAStreamHelper.IsDLNATranscoding) || fileName.Contains("segmentFile"))
                            {
                                stream = DLNAStreamHelper.OpenTranscodeHLSStream(fileName);
                                break;
                            }

                            // Rotated video goes through the timeline; for a non-mobile device
                            // GetTimelineStream always uses encoding entry 0.
                            if (rotation != 0)
                            {
                                stream = GetTimelineStream(index, this.Uri);
                            }
                            else
                            {
                                bool is3rdPartyForVideoLimited = false;
                                if (lastCheckedFile == null || (lastCheckedFile != null && this.file != lastCheckedFile.file))
                                {
                                    if (!DLNAPlayToDeviceController.IsLicenseChecked)
                                    {
                                        lastCheckedFile = this;
                                        is3rdPartyForVideoLimited = TranscodeLimitationCheckHelper.CheckTranscodeLicenseLimitation(DLNAVideoTranscodeStreamType.MPEG2.ToString(), new List<Uri>() { new Uri(this.Uri.LocalPath) }, true);
                                    }
                                }

                                if (is3rdPartyForVideoLimited)
                                {
                                    stream = null;
                                }
                                else
                                {
                                    // Non-rotated video transcodes as MPEG-2 at the shared
                                    // resolution.
                                    stream = OpenTranscodedVideoStream(DLNAVideoTranscodeStreamType.MPEG2, DLNAStreamHelper.DLNATranscodeResolution, this.Uri, metadata);
                                }
                            }

                            if (stream == null)
                            {
                                DLNAStreamHelper.ShowErrorMessageBox();
                            }

                            break;
                        // Kinds other than image, audio and video are never transcoded.
                        default:

                            // Open Original Resource Stream => type didn't be transcoded
                            stream = DLNAStreamHelper.OpenOriginalAsStream(this.Uri.LocalPath);
                            break;
                    }
                }

                Trace.TraceInformation("Open Resource As Stream return time = {0}", DateTime.Now.ToString(CultureInfo.InvariantCulture));

                return stream;
            }
        }

        /// <summary>
        /// Builds a slideshow timeline for uri at the size and frame rate of encoding entry index.
        /// It returns null when no timeline provider is exported, and index must lie within the
        /// list InitEncodingProfiles last built.
        /// </summary>
        static private INeTimeline GetTimeline(int index, Uri uri)
        {
            INeTimeline timeline = null;
            var timelineProvider = Olymp.Sdk.CompositionHelper.Default.Container.GetExportedValueOrDefault<INeTimelineProvider>();
            if (timelineProvider != null)
            {
                timeline = timelineProvider.CreateTimelineForSlideshowEntity(uri, encodingProperties[index].Width, encodingProperties[index].Height, encodingProperties[index].Framerate);
            }

            return timeline;
        }

        /// <summary>
        /// Transcodes uri in real time through a timeline and returns the output as an IStream, or
        /// null when no timeline or profile can be made. It rebuilds the encoding list first, then
        /// maps index to an entry: for a mobile player index 1 to 6 gives entry 0 to 5 and any
        /// other index entry 0, and other devices always use entry 0. The six-entry list holds
        /// MPEG-2 Performance, Middle, Quality then AVC Performance, Middle, Quality, matching
        /// video variants 1 to 6 in GetObjectMetadata.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        [SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "index-1")]
        static public IStream GetTimelineStream(int index, Uri uri)
        {
            // Initialize Encoding Profiles with need resolution
            UPnPFileItem.InitEncodingProfiles();
            int downIndex = 0;
            if (DLNAStreamHelper.IsMobilePlayer(CommonSettings.Instance.DLNACurrentDeviceType))
            {
                switch (index)
                {
                    case 1:
                        downIndex = 0;
                        break;
                    case 2:
                        downIndex = 1;
                        break;
                    case 3:
                        downIndex = 2;
                        break;
                    case 4:
                        downIndex = 3;
                        break;
                    case 5:
                        downIndex = 4;
                        break;
                    case 6:
                        downIndex = 5;
                        break;
                    default:
                        downIndex = 0;
                        break;
                }
            }

            IStream stream = null;
            var timeline = GetTimeline(downIndex, uri);
            if (timeline != null)
            {
                var transcoderProfile = GetTranscoderProfile(downIndex, timeline);
                if (transcoderProfile != null)
                {
                    var prepareProcessFactory = new NMTTranscoderLib.NMRTTTranscoderRegistryClass();
                    // The timeline object is prepared with the same profile the session then
                    // starts with.
                    var timelineobjcetInfo = prepareProcessFactory.PrepareTimelineObject(timeline, "Effect\\Effects", transcoderProfile);

                    var transcodeprocess = prepareProcessFactory.CreateTranscoderSessionStarterRealtime(timelineobjcetInfo, transcoderProfile);

                    NMCoFoundationLib.ISequentialStream outStream = null;
                    NMTTranscoderLib.INMRTTTranscoderSessionStats stats = null;
                    NMTTranscoderLib.INMRTTTranscoderSessionRealtime rttanscoderSession = null;
                    // Starts with the same arguments as GetTranscodedStreamForProfile and wraps
                    // the outputs into one IStream before the local COM references are released.
                    transcodeprocess.StartTranscoderRealtime(0, 1.0, out outStream, out stats, out rttanscoderSession);

                    // The session starter may itself act as the wrapper factory; if not, a new
                    // factory is made.
                    var wrapperFactory = transcodeprocess as NMTTranscoderLib.INMRTTStreamWrapperFactory;
                    if (wrapperFactory == null)
                    {
                        wrapperFactory = new NMTTranscoderLib.NMRTTStreamWrapperFactoryClass();
                    }

                    stream = wrapperFactory.CreateStreamFromTranscoderSession(outStream, stats, rttanscoderSession);

                    // Releases the runtime callable wrappers obtained in this method; the returned
                    // stream was already created from them.
                    if (Marshal.IsComObject(outStream)) Marshal.ReleaseComObject(outStream);
                    if (Marshal.IsComObject(stats)) Marshal.ReleaseComObject(stats);
                    if (Marshal.IsComObject(rttanscoderSession)) Marshal.ReleaseComObject(rttanscoderSession);
                    if (Marshal.IsComObject(wrapperFactory)) Marshal.ReleaseComObject(wrapperFactory);
                    if (Marshal.IsComObject(transcodeprocess)) Marshal.ReleaseComObject(transcodeprocess);
                    if (Marshal.IsComObject(timelineobjcetInfo)) Marshal.ReleaseComObject(timelineobjcetInfo);
                    if (Marshal.IsComObject(prepareProcessFactory)) Marshal.ReleaseComObject(prepareProcessFactory);
                }
            }

            return stream;
        }

        /// <summary>
        /// Starts a real-time transcoding session of the file with the profile, as GetTimelineStream
        /// does for a timeline, and hands back its output stream.
        /// </summary>
        static private IStream GetTranscodedStreamForProfile(NMTTranscoderLib.INMTranscoderProfileRealTime profile, Uri sourceUri, IObjectMetadata metadata)
        {
            var registry = new NMTTranscoderLib.NMRTTTranscoderRegistryClass();
            // The file is prepared directly from its local path, instead of through a timeline as
            // in GetTimelineStream.
            var objectInfo = registry.PrepareMediaFileObject(sourceUri.LocalPath, profile);
            var starter = registry.CreateTranscoderSessionStarterRealtime(objectInfo, profile);

            NMCoFoundationLib.ISequentialStream outStream = null;
            NMTTranscoderLib.INMRTTTranscoderSessionStats stats = null;
            NMTTranscoderLib.INMRTTTranscoderSessionRealtime session = null;
            starter.StartTranscoderRealtime(0, 1.0, out outStream, out stats, out session);

            var wrapperFactory = starter as NMTTranscoderLib.INMRTTStreamWrapperFactory ?? new NMTTranscoderLib.NMRTTStreamWrapperFactoryClass();
            IStream stream = wrapperFactory.CreateStreamFromTranscoderSession(outStream, stats, session);

            // The profile is not released here; OpenTranscodedMusicStream and
            // OpenTranscodedVideoStream release the one they made after this returns.
            if (Marshal.IsComObject(outStream)) Marshal.ReleaseComObject(outStream);
            if (Marshal.IsComObject(starter)) Marshal.ReleaseComObject(starter);
            if (Marshal.IsComObject(objectInfo)) Marshal.ReleaseComObject(objectInfo);
            if (Marshal.IsComObject(registry)) Marshal.ReleaseComObject(registry);
            return stream;
        }

        /// <summary>
        /// Makes a validated realtime profile for encoding entry index and the given timeline, or
        /// null on any failure, which is logged. The timeline must have both a video and an audio
        /// group; a missing one throws and ends up as null. The stream type picks the profile name,
        /// the output size and audio rate come from the timeline's groups, and frame rate and video
        /// bitrate come from the entry.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        static private NMTTranscoderLib.INMTranscoderProfileRealTime GetTranscoderProfile(int index, INeTimeline timeline)
        {
            NMTTranscoderLib.INMTranscoderProfileRealTime profile = null;
            try
            {
                if (timeline != null)
                {
                    INeTimelineGroup videoGroup = null;
                    INeTimelineGroup audioGroup = null;
                    // Scanning stops once the first video and the first audio group are both
                    // found.
                    for (int i = 0; i < timeline.GroupsCount && (videoGroup == null || audioGroup == null); i++)
                    {
                        var group = timeline.GetGroup(i);
                        if (group != null && videoGroup == null && group.Type == TLGroupType.Video)
                        {
                            videoGroup = group;
                        }

                        if (group != null && audioGroup == null && group.Type == TLGroupType.Audio)
                        {
                            audioGroup = group;
                        }
                    }

                    if (videoGroup == null)
                    {
                        throw new ArgumentException("videoGroup");
                    }

                    if (audioGroup == null)
                    {
                        throw new ArgumentException("audioGroup");
                    }

                    var profileFactory = new NMTTranscoderLib.NMTranscoderProfileFactoryClass();
                    var realTimeProfile = profileFactory.CreateProfile("NMT.ProfileType.Realtime..{1A6FA1EE-3183-46fd-B97C-0306DF361BE1}", "") as NMTTranscoderLib.INMTranscoderProfileRealTime;
                    switch (encodingProperties[index].StreamType)
                    {
                        case EStreamType.AVCAAC_TTS:
                            realTimeProfile.SetProfileName("NMT.ProfileName.AVCAAC_TTS.Realtime..{5735AFBF-CB2E-4492-9DA3-08B7E1640430}");
                            break;
                        case EStreamType.MPEG2_TTS:
                            realTimeProfile.SetProfileName("NMT.ProfileName.MPEG2_TTS.Realtime..{B0233F65-91A0-4418-B060-75AC2FB56E3E}");
                            break;
                        case EStreamType.WMV:
                            realTimeProfile.SetProfileName("NMT.ProfileName.WMV.Advanced.Realtime..{7193B317-F03F-4296-BEDB-BB76A286AE8A}");
                            break;
                        default:
                            realTimeProfile.SetProfileName("NMT.ProfileName.MPEG2.Realtime..{B510545B-B192-490e-B6EE-0206AF2F880F}");
                            break;
                    }

                    // Non-AVC profiles get a TV format from the group height (480 or less NTSC, up
                    // to 576 PAL, taller none, so 720 gives an empty format) and constant bitrate;
                    // AVC uses variable bitrate.
                    if (encodingProperties[index].StreamType != EStreamType.AVCAAC_TTS)
                    {
                        realTimeProfile.SetTvFormat(videoGroup.OutputFormat.VideoFormat.Height <= 480 ? "NTSC" : videoGroup.OutputFormat.VideoFormat.Height <= 576 ? "PAL" : "");
                        realTimeProfile.SetUseConstantBitrate(true);
                    }
                    else
                    {
                        realTimeProfile.SetUseConstantBitrate(false);
                    }

                    realTimeProfile.SetResolutionX(videoGroup.OutputFormat.VideoFormat.Width);
                    realTimeProfile.SetResolutionY(videoGroup.OutputFormat.VideoFormat.Height);
                    realTimeProfile.SetVideoFrameRate(encodingProperties[index].Framerate);
                    realTimeProfile.SetQuality(1.0);
                    realTimeProfile.SetVideoBitrate(encodingProperties[index].VideoBitrate);
                    realTimeProfile.SetAudioSamplerate(audioGroup.OutputFormat.AudioFormat.SamplesPerSecond);
                    // Audio is always stereo; WMV uses its 384,000 audio rate and every other type
                    // 192,000.
                    realTimeProfile.SetAudioChannels(2);

                    if (encodingProperties[index].StreamType == EStreamType.WMV)
                    {
                        realTimeProfile.SetAudioBitrate(wmvAudioBitrate);
                    }
                    else
                    {
                        realTimeProfile.SetAudioBitrate(192000);
                    }

                    realTimeProfile.SetKeepAspectRatio(true);
                    realTimeProfile.SetVideoDeinterlace(true);

                    NMTTranscoderLib.INMTranscoderProfileExtensionVideo videoEx = realTimeProfile.GetProfileExtension("NMT.ProfileExtension.Video..{669F309A-FECA-43ec-AC09-F48FCADDA367}") as NMTTranscoderLib.INMTranscoderProfileExtensionVideo;
                    if (videoEx != null)
                    {
                        // Frame rate is left unconverted here, and deinterlacing always runs.
                        videoEx.SetFramerateConvertorMethod("FramerateConversion.None");
                        videoEx.SetDeinterlaceFlag("Always");
                    }

                    // The TS muxer uses TTS mode for every device type except the one tested
                    // below, which gets plain TS.
                    if (encodingProperties[index].StreamType == EStreamType.MPEG2_TTS)
                    {
                        //
                        // Set TSMUX's TTS Option
                        //
                        NMTTranscoderLib.INMTranscoderProfileExtensionTsMuxer tsMux = realTimeProfile.GetProfileExtension("NMT.ProfileExtension.TsMuxer..{0E21141C-1DD1-4A24-BF65-EC5293FCA441}") as NMTTranscoderLib.INMTranscoderProfileExtensionTsMuxer;
                        if (tsMux != null)
                        {
                            if (CommonSettings.Instance.DLNACurrentDeviceType == DLNADeviceType.Chromecast)
                            {
                                tsMux.SetTTSMode(false);
                            }
                            else
                            {
                                tsMux.SetTTSMode(true);
                            }

                            if (Marshal.IsComObject(tsMux)) Marshal.ReleaseComObject(tsMux);
                        }
                    }

                    var prepareProcessFactory = new NMTTranscoderLib.NMRTTTranscoderRegistryClass();
                    var objcetInfo = prepareProcessFactory.PrepareTimelineObject(timeline, "Effect\\Effects", realTimeProfile);
                    // The registry checks the profile against the prepared timeline and returns a
                    // valid one; if the cast fails the result is null.
                    profile = prepareProcessFactory.CreateValidProfileFromProfile(objcetInfo, realTimeProfile) as NMTTranscoderLib.INMTranscoderProfileRealTime;

                    if (Marshal.IsComObject(objcetInfo)) Marshal.ReleaseComObject(objcetInfo);
                    if (Marshal.IsComObject(prepareProcessFactory)) Marshal.ReleaseComObject(prepareProcessFactory);
                    if (Marshal.IsComObject(realTimeProfile)) Marshal.ReleaseComObject(realTimeProfile);
                    if (Marshal.IsComObject(profileFactory)) Marshal.ReleaseComObject(profileFactory);
                }
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }

            return profile;
        }

        /// <summary>
        /// Clears the shared encoding list and refills it for the current device type. The first
        /// case's two device types get one AVC/AAC entry for the shared resolution, the second
        /// case's four get all six entries in a fixed order, and all others get one MPEG-2 TTS
        /// entry; an unknown resolution gives Middle. Example: Quality on a device in the default
        /// case gives a single entry of 1920 by 1080 at 29.97 fps and 15,000,000 bps.
        /// </summary>
        public static void InitEncodingProfiles()
        {
            var MPEG2_TTS_PROFILE_QUALITY = new EncodingProperties
            {
                Width = 1920,
                Height = 1080,
                Framerate = 29.97,
                VideoBitrate = mpegTTSQualityVideoBitrate,
                StreamType = EStreamType.MPEG2_TTS
            };

            var MPEG2_TTS_PROFILE_MIDDLE = new EncodingProperties
            {
                Width = 1280,
                Height = 720,
                Framerate = 29.97,
                VideoBitrate = mpegTTSMiddleVideoBitrate,
                StreamType = EStreamType.MPEG2_TTS
            };

            var MPEG2_TTS_PROFILE_PERFORMANCE = new EncodingProperties
            {
                Width = 640,
                Height = 480,
                Framerate = 29.97,
                VideoBitrate = mpegTTSPerformanceVideoBitrate,
                StreamType = EStreamType.MPEG2_TTS
            };

            var AVCAAC_TTS_PROFILE_QUALITY = new EncodingProperties
            {
                Width = 1280,
                Height = 720,
                Framerate = 30.00,
                VideoBitrate = AVCQualityVideoBitrate,
                StreamType = EStreamType.AVCAAC_TTS
            };

            var AVCAAC_TTS_PROFILE_MIDDLE = new EncodingProperties
            {
                Width = 640,
                Height = 480,
                Framerate = 30.00,
                VideoBitrate = AVCMiddleVideoBitrate,
                StreamType = EStreamType.AVCAAC_TTS
            };

            // The AVC performance entry carries 1,000,000 bps as a literal rather than through a
            // constant.
            var AVCAAC_TTS_PROFILE_PERFORMANCE = new EncodingProperties
            {
                Width = 320,
                Height = 240,
                Framerate = 30.00,
                VideoBitrate = 1000000,
                StreamType = EStreamType.AVCAAC_TTS
            };

            // Entries are rebuilt on each call, so the list reflects the settings at the time of
            // the latest GetTimelineStream call.
            encodingProperties.Clear();

            switch (CommonSettings.Instance.DLNACurrentDeviceType)
            {
                case DLNADeviceType.DLNA:
                case DLNADeviceType.Windows8:
                    switch (DLNAStreamHelper.DLNATranscodeResolution)
                    {
                        case TranscodeResolution.Quality:
                            encodingProperties.Add(AVCAAC_TTS_PROFILE_QUALITY);
                            break;
                        case TranscodeResolution.Middle:
                            encodingProperties.Add(AVCAAC_TTS_PROFILE_MIDDLE);
                            break;
                        case TranscodeResolution.Performance:
                            encodingProperties.Add(AVCAAC_TTS_PROFILE_PERFORMANCE);
                            break;
                        default:
                            encodingProperties.Add(AVCAAC_TTS_PROFILE_MIDDLE);
                            break;
                    }

                    break;
                case DLNADeviceType.XboxOne:
                case DLNADeviceType.Xbox360:
                case DLNADeviceType.iOSPlayer:
                case DLNADeviceType.AndroidPlayer:
                    // Order matters: GetTimelineStream maps mobile-player index n to entry n - 1,
                    // in step with GetObjectMetadata's video variants.
                    encodingProperties.Add(MPEG2_TTS_PROFILE_PERFORMANCE);
                    encodingProperties.Add(MPEG2_TTS_PROFILE_MIDDLE);
                    encodingProperties.Add(MPEG2_TTS_PROFILE_QUALITY);
                    encodingProperties.Add(AVCAAC_TTS_PROFILE_PERFORMANCE);
                    encodingProperties.Add(AVCAAC_TTS_PROFILE_MIDDLE);
                    encodingProperties.Add(AVCAAC_TTS_PROFILE_QUALITY);
                    break;
                default:
                    switch (DLNAStreamHelper.DLNATranscodeResolution)
                    {
                        case TranscodeResolution.Quality:
                            encodingProperties.Add(MPEG2_TTS_PROFILE_QUALITY);
                            break;
                        case TranscodeResolution.Middle:
                            encodingProperties.Add(MPEG2_TTS_PROFILE_MIDDLE);
                            break;
                        case TranscodeResolution.Performance:
                            encodingProperties.Add(MPEG2_TTS_PROFILE_PERFORMANCE);
                            break;
                        default:
                            encodingProperties.Add(MPEG2_TTS_PROFILE_MIDDLE);
                            break;
                    }

                    break;
            }
        }

        /// <summary>
        /// Returns the metadata advertised for resource index, or null for an index outside 0 to
        /// ResourceCount - 1. Results are cached per index in m_metadatas, which is rebuilt on
        /// first use and whenever the shared IsForceGetMetadata flag is set. The indices follow the
        /// same scheme as OpenResourceAsStream: for a mobile player 0 is the original and higher
        /// indices the fixed variants; otherwise the original is described when not transcoding, or
        /// for index 1 when it is included.
        /// </summary>
        public IObjectMetadata GetObjectMetadata(int index)
        {
            int transcodeResourceCount = this.ResourceCount;
            if (DLNAStreamHelper.IsForceGetMetadata || m_metadatas == null)
            {
                m_metadatas = new IObjectMetadata[transcodeResourceCount];
                for (int i = 0; i < transcodeResourceCount; i++)
                {
                    m_metadatas[i] = null;
                }

                // Clearing the shared flag here means only the first item asked after it was set
                // rebuilds its cache.
                DLNAStreamHelper.IsForceGetMetadata = false;
            }

            if (index < 0 || index >= transcodeResourceCount)
            {
                return null;
            }

            // A null result is stored as null, so a variant that could not be built is tried again
            // on the next call.
            if (m_metadatas[index] != null)
            {
                return m_metadatas[index];
            }

            if (DLNAStreamHelper.IsMobilePlayer(CommonSettings.Instance.DLNACurrentDeviceType))
            {
                switch (this.mediaKind)
                {
                    case NMediaLibrary.MediaKind.Video:
                        // Video variants: 1 to 3 are MPEG-2 at Performance, Middle and Quality
                        // with isTV true, and 4 to 6 are AVC at the same three with isTV false,
                        // which picks the smaller widths on a mobile device.
                        switch (index)
                        {
                            case 0:
                                m_metadatas[index] = this.GetOriginalMetadata(this.Uri);
                                break;
                            case 1:
                                m_metadatas[index] = this.GetTranscodedVideoMetadata(DLNAVideoTranscodeStreamType.MPEG2, TranscodeResolution.Performance, true);
                                break;
                            case 2:
                                m_metadatas[index] = this.GetTranscodedVideoMetadata(DLNAVideoTranscodeStreamType.MPEG2, TranscodeResolution.Middle, true);
                                break;
                            case 3:
                                m_metadatas[index] = this.GetTranscodedVideoMetadata(DLNAVideoTranscodeStreamType.MPEG2, TranscodeResolution.Quality, true);
                                break;
                            case 4:
                                m_metadatas[index] = this.GetTranscodedVideoMetadata(DLNAVideoTranscodeStreamType.AVC, TranscodeResolution.Performance, false);
                                break;
                            case 5:
                                m_metadatas[index] = this.GetTranscodedVideoMetadata(DLNAVideoTranscodeStreamType.AVC, TranscodeResolution.Middle, false);
                                break;
                            case 6:
                                m_metadatas[index] = this.GetTranscodedVideoMetadata(DLNAVideoTranscodeStreamType.AVC, TranscodeResolution.Quality, false);
                                break;
                            default:
                                break;
                        }

                        break;
                    case NMediaLibrary.MediaKind.Audio:
                        // Audio variants: 1 is WAVE through MPGAINASF, 2 is LPCM and 3 is AAC in a
                        // transport stream through LCAACTTS.
                        switch (index)
                        {
                            case 0:
                                m_metadatas[index] = this.GetOriginalMetadata(this.Uri);
                                break;
                            case 1:
                                m_metadatas[index] = this.GetTranscodedMusicMetadata(DLNAAudioTranscodeStreamType.MPGAINASF);
                                break;
                            case 2:
                                m_metadatas[index] = this.GetTranscodedMusicMetadata(DLNAAudioTranscodeStreamType.LPCM);
                                break;
                            case 3:
                                m_metadatas[index] = this.GetTranscodedMusicMetadata(DLNAAudioTranscodeStreamType.LCAACTTS);
                                break;
                            default:
                                break;
                        }

                        break;
                    case NMediaLibrary.MediaKind.Image:
                        // Image variants 1 to 4 use the boxes 640 by 480, 1280 by 720, 1920 by
                        // 1080 and 4096 by 4096 from GetTranscodedImageResolution.
                        switch (index)
                        {
                            case 0:
                                m_metadatas[index] = this.GetOriginalMetadata(this.Uri);
                                break;
                            case 1:
                            case 2:
                            case 3:
                            case 4:
                                m_metadatas[index] = this.GetTranscodedImageMetadata(index);
                                break;
                            default:
                                break;
                        }

                        break;
                    default:
                        break;
                }

                return m_metadatas[index];
            }

            // Open Original Resource Stream
            if (DLNAStreamHelper.IsDLNATranscoding == false)
            {
                m_metadatas[index] = this.GetOriginalMetadata(this.Uri);
            }
            else if (CommonSettings.Instance.IsIncludeOriginalResourceWhenTranscoding && index == 1)
            {
                m_metadatas[index] = this.GetOriginalMetadata(this.Uri);
            }
            else
            {
                // Open Transcode Resource Metadata, support IsIncludeOriginalResourceWhenTranscoding mode
                switch (this.mediaKind)
                {
                    // Transcoded metadata uses the image box from the shared resolution, the
                    // configured audio type, or the configured video type at the shared
                    // resolution.
                    case NMediaLibrary.MediaKind.Image:
                        m_metadatas[index] = this.GetTranscodedImageMetadata(index);
                        break;
                    case NMediaLibrary.MediaKind.Audio:
                        m_metadatas[index] = this.GetTranscodedMusicMetadata(CommonSettings.Instance.DLNAAudioTranscodeStreamType);
                        break;
                    case NMediaLibrary.MediaKind.Video:
                        m_metadatas[index] = this.GetTranscodedVideoMetadata(CommonSettings.Instance.DLNAVideoTranscodeStreamType, DLNAStreamHelper.DLNATranscodeResolution, true);
                        break;
                    default:
                        m_metadatas[index] = this.GetOriginalMetadata(this.Uri);
                        break;
                }
            }

            return m_metadatas[index];
        }

        /// <summary>
        /// Tells whether resource index is a transcode, mirroring OpenResourceAsStream. For a
        /// mobile player every index above 0 is; otherwise none is when not transcoding, and with
        /// the original included every index except 1 is.
        /// </summary>
        public bool GetIsTranscoded(int index)
        {
            if (DLNAStreamHelper.IsMobilePlayer(CommonSettings.Instance.DLNACurrentDeviceType))
            {
                bool isTranscoded = false;
                if (index > 0)
                {
                    isTranscoded = true;
                }
                else
                {
                    isTranscoded = false;
                }

                return isTranscoded;
            }

            if (DLNAStreamHelper.IsDLNATranscoding == false)
            {
                // Not need transcode, DLNAStreamHelper.IsDLNATranscoding == false
                return false;
            }
            else if (CommonSettings.Instance.IsIncludeOriginalResourceWhenTranscoding && index == 1)
            {
                // The second type, is index = 1, is include a resource in the index 1
                return false;
            }

            // It's transcoding, base on the IsIncludeOriginalResourceWhenTranscoding
            return true;
        }

        /// <summary>
        /// Reports no resource as HLS, for every index.
        /// </summary>
        public bool GetIsHLS(int index)
        {
            return false;
        }

        /// <summary>
        /// Extracts metadata for fileUri and adjusts it for the renderer: the HLS MIME type when
        /// the device takes HLS for this kind, video/x-mkv for Matroska on a device that supports
        /// MKV, the art flag for audio on non-mobile-player devices or for files with a thumbnail,
        /// and a FormatDuration for variable-bitrate MP3. The result is cached in originalMetadata,
        /// except in mobile-receiver playlist mode, where each call extracts again for the given
        /// URI. Any exception is logged and gives null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private IObjectMetadata GetOriginalMetadata(Uri fileUri)
        {
            if (!DLNAStreamHelper.IsMobileReceiver(CommonSettings.Instance.DLNACurrentDeviceType) || !CommonSettings.Instance.IsM3UPlaylist)
            {
                if (this.originalMetadata != null)
                {
                    return this.originalMetadata;
                }
            }

            try
            {
                MediaPath mediaPath = null;
                mediaPath = new MediaPath(fileUri, false);

                this.originalMetadata = DLNAStreamHelper.GetObjectMetadata(fileUri);

                bool isVideo = false;
                bool isAudio = false;

                switch (this.mediaKind)
                {
                    case NMediaLibrary.MediaKind.Video:
                        isVideo = true;
                        isAudio = false;
                        break;
                    case NMediaLibrary.MediaKind.Audio:
                        isVideo = false;
                        isAudio = true;
                        break;
                    default:
                        break;
                }

                bool isMP3File = false;
                // A MIME type containing audio/mpeg marks the file as MP3 for the duration step
                // below.
                isMP3File = this.originalMetadata.GeneralMetadata.GetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType)).Contains("audio/mpeg");

                if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, isAudio, DLNAStreamHelper.IsDLNATranscoding, isVideo, DLNAStreamHelper.IsDLNATranscoding))
                {
                    // if support HLS, set m3u8 file mime type.
                    this.originalMetadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "application/vnd.apple.mpegURL");
                }

                // if its mkv, set mkv file mime type.
                if (PlayToModel.Instance.SelectedItem.SupportMKV)
                {
                    string mimeType = string.Empty;
                    object val = this.originalMetadata.GeneralMetadata.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType));
                    if (val != null)
                    {
                        mimeType = (string)val;
                    }

                    if (mimeType.Contains("video/x-matroska"))
                    {
                        this.originalMetadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "video/x-mkv");
                    }
                }

                if ((this.mediaKind == NMediaLibrary.MediaKind.Audio && !DLNAStreamHelper.IsMobilePlayer(CommonSettings.Instance.DLNACurrentDeviceType)) || DLNAStreamHelper.HasThumbnail(fileUri))
                {
                    this.originalMetadata.GeneralMetadata.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.UpnpArt), 1);
                }

                // A variable-bitrate MP3 has nonzero, unequal minimum and maximum bitrates in its
                // first stream, such as 128,000 and 320,000. Its duration is read again without
                // updating the store and written as FormatDuration.
                if (isMP3File && originalMetadata.HasStreamMetadata())
                {
                    IPropertyContainer pc = originalMetadata.GetStreamMetadata(0);
                    if (pc != null && pc.HasProperty(PropertyKeyFactory.Create(PredefinedPropertyKey.MinBitrate)) && pc.HasProperty(PropertyKeyFactory.Create(PredefinedPropertyKey.MaxBitrate)))
                    {
                        int minBitrate = pc.GetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.MinBitrate));
                        int maxBitrate = pc.GetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.MaxBitrate));

                        if (minBitrate != 0 && maxBitrate != 0 && minBitrate != maxBitrate)
                        {
                            var requestedPropertyKeys = new IPropertyKey[] { PropertyKeyFactory.Create(PredefinedPropertyKey.Duration) };

                            IObjectMetadata mp3Metadata = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataProvider.GetMetadata(mediaPath, requestedPropertyKeys, System.IO.File.GetLastWriteTimeUtc(fileUri.LocalPath), GmdsUpdate.None);
                            if (mp3Metadata != null)
                            {
                                double duration = mp3Metadata.GeneralMetadata.GetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.Duration));

                                this.originalMetadata.GeneralMetadata.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatDuration), duration);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
                return null;
            }

            return this.originalMetadata;
        }

        /// <summary>
        /// Extracts the full property set for fileUri afresh, without storing it in this item. It
        /// applies the same HLS and MKV MIME adjustments as GetOriginalMetadata but neither the art
        /// flag nor the MP3 duration step. mediaKindType decides whether IsHLS is asked about audio
        /// or video, and a URI that cannot form a media path is logged and gives null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private IObjectMetadata ForceGetObjectMetadata(Uri fileUri, NMediaLibrary.MediaKind mediaKindType)
        {
            IObjectMetadata metadata = null;
            MediaPath mediaPath = null;
            try
            {
                mediaPath = new Ellemex.Framework.SmmBasics.MediaPath(fileUri, false);
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
                return null;
            }

            // Don't cache it in globalmetadata provider
            metadata = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataProvider.GetMetadata(
                mediaPath, DLNAStreamHelper.GetMetadataPropertiesToExtract(),
                System.IO.File.GetLastWriteTimeUtc(fileUri.LocalPath), GmdsUpdate.None);

            bool isVideo = false;
            bool isAudio = false;

            switch (mediaKindType)
            {
                case NMediaLibrary.MediaKind.Video:
                    isVideo = true;
                    isAudio = false;
                    break;
                case NMediaLibrary.MediaKind.Audio:
                    isVideo = false;
                    isAudio = true;
                    break;
                default:
                    break;
            }

            if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, isAudio, DLNAStreamHelper.IsDLNATranscoding, isVideo, DLNAStreamHelper.IsDLNATranscoding))
            {
                metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "application/vnd.apple.mpegURL");
            }

            if (PlayToModel.Instance.SelectedItem.SupportMKV)
            {
                string mimeType = string.Empty;
                object val = metadata.GeneralMetadata.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType));
                if (val != null)
                {
                    mimeType = (string)val;
                }

                if (mimeType.Contains("video/x-matroska"))
                {
                    metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "video/x-mkv");
                }
            }

            return metadata;
        }

        /// <summary>
        /// Media kind to UPnP class; these are the same prefixes the URI constructor turns back
        /// into a kind.
        /// </summary>
        private string UPnPMediaClassFromFileObject(NeroLibrary.File f)
        {
            switch (f.MediaKind)
            {
                case NMediaLibrary.MediaKind.Video:
                    return "object.item.videoItem";
                case NMediaLibrary.MediaKind.Audio:
                    return "object.item.audioItem";
                case NMediaLibrary.MediaKind.Image:
                    return "object.item.imageItem";
                default:
                    return "object.item";
            }
        }

        /// <summary>
        /// UPnP class from extracted metadata, or object.item when metadata or the property is
        /// missing, which the URI constructor maps to MediaKind.None.
        /// </summary>
        private string UPnPMediaClassFromLocalFileUri(IObjectMetadata metadata)
        {
            var key = PropertyKeyFactory.Create(PredefinedPropertyKey.UpnpClass);
            if (metadata != null && metadata.GeneralMetadata.HasProperty(key))
            {
                return metadata.GeneralMetadata.GetString(key);
            }

            return "object.item";
        }

        /// <summary>
        /// Duration in seconds: Duration if present, else FormatDuration, else -1; null metadata
        /// gives 0.
        /// </summary>
        private double GetDurationFromLocalFile(IObjectMetadata metadata)
        {
            if (metadata == null)
            {
                return 0;
            }

            double duration = -1;
            var key = PropertyKeyFactory.Create(PredefinedPropertyKey.Duration);
            if (metadata.GeneralMetadata.HasProperty(key))
            {
                duration = metadata.GeneralMetadata.GetDouble(key);
            }
            else
            {
                var formatDurationKey = PropertyKeyFactory.Create(PredefinedPropertyKey.FormatDuration);
                if (metadata.GeneralMetadata.HasProperty(formatDurationKey))
                {
                    duration = metadata.GeneralMetadata.GetDouble(formatDurationKey);
                }
            }

            return duration;
        }

        /// <summary>
        /// Display name for a URI-built item: the trimmed TitleSort, else the trimmed file name,
        /// else "Unknown Title" with an error trace. Null metadata gives an empty string.
        /// </summary>
        private string DisplayNameFromLocalFile(IObjectMetadata metadata)
        {
            if (metadata == null)
            {
                return string.Empty;
            }

            string name = null;
            var key = PropertyKeyFactory.Create(PredefinedPropertyKey.TitleSort);
            if (metadata.GeneralMetadata.HasProperty(key))
            {
                name = metadata.GeneralMetadata.GetString(key).Trim();
            }

            if (string.IsNullOrEmpty(name))
            {
                var fileNameKey = PropertyKeyFactory.Create(PredefinedPropertyKey.FileName);
                if (metadata.GeneralMetadata.HasProperty(fileNameKey))
                {
                    name = metadata.GeneralMetadata.GetString(fileNameKey).Trim();
                }

                if (string.IsNullOrEmpty(name))
                {
                    Trace.TraceError("A file should always have at least a filename, so we should never get here");
                    name = "Unknown Title";
                }
            }

            return name;
        }

        /// <summary>
        /// Describes an image variant as a JPEG with one IMAGE stream sized to fit the box for
        /// resIndex, plus the item's class, titles, times and selected source properties. It
        /// returns null when the computed width or height is 0, which happens only when the source
        /// reports a zero dimension.
        /// </summary>
        private IObjectMetadata GetTranscodedImageMetadata(int resIndex)
        {
            IObjectMetadata originalMetadata = this.GetOriginalMetadata(this.Uri);

            IObjectMetadata metadata = null;
            metadata = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataStore.CreateEmptyObjectMetadata();

            metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.UpnpClass), this.UPnPMediaClass);
            metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.TitleSort), this.DisplayName);
            metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Title), this.DisplayName);
            metadata.GeneralMetadata.SetTimestamp(PropertyKeyFactory.Create(PredefinedPropertyKey.FileCreationTime), this.CreationTime, true);
            metadata.GeneralMetadata.SetTimestamp(PropertyKeyFactory.Create(PredefinedPropertyKey.FileModificationTime), this.ModificationTime, true);
            metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "image/jpeg");

            metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatName), "JPEG"); // ASF, LPCM, MPEG2_TTS, ...

            this.ConditionalTransferProperty(PredefinedPropertyKey.Album, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.Genre, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.AudioSamplesPerVideoFrame, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.SourcePixelDimension, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.Pixels, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.CameraDateTime, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.Artist, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.Thumbnail, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);

            int videoWidth = 0;
            int videoHeight = 0;

            this.GetTranscodedImageResolution(resIndex, out videoWidth, out videoHeight, this.Uri);

            if (videoWidth == 0 || videoHeight == 0)
            {
                return null;
            }

            IPropertyContainer image = new PropertyContainer();

            image.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.StreamType), "IMAGE");
            image.SetDimension(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoDimensions), new Dimension { Width = videoWidth, Height = videoHeight });
            image.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "JPEG");

            metadata.AppendStream(image);

            return metadata;
        }

        /// <summary>
        /// Fits the source image into a box and returns the size in width and height. A mobile
        /// player gets the box for resIndex: 1 is 640 by 480, 2 is 1280 by 720, 3 is 1920 by 1080,
        /// and 4 or anything else 4096 by 4096. Other devices get it from the shared resolution:
        /// Performance 1280 by 720, Middle or unknown 1920 by 1080, Quality 4096 by 4096. Without a
        /// dimension property in the first stream, the box itself is returned.
        /// </summary>
        private void GetTranscodedImageResolution(int resIndex, out int width, out int height, Uri fileUri)
        {
            width = 0;
            height = 0;
            int maxWidth = 4096;
            int maxHeight = 4096;

            if (DLNAStreamHelper.IsMobilePlayer(CommonSettings.Instance.DLNACurrentDeviceType))
            {
                switch (resIndex)
                {
                    case 1:
                        maxWidth = 640;
                        maxHeight = 480;
                        break;
                    case 2:
                        maxWidth = 1280;
                        maxHeight = 720;
                        break;
                    case 3:
                        maxWidth = 1920;
                        maxHeight = 1080;
                        break;
                    case 4:
                        maxWidth = 4096;
                        maxHeight = 4096;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (DLNAStreamHelper.DLNATranscodeResolution)
                {
                    case TranscodeResolution.Performance:
                        maxWidth = 1280;
                        maxHeight = 720;
                        break;
                    case TranscodeResolution.Middle:
                        maxWidth = 1920;
                        maxHeight = 1080;
                        break;
                    case TranscodeResolution.Quality:
                        maxWidth = 4096;
                        maxHeight = 4096;
                        break;
                    default:
                        maxWidth = 1920;
                        maxHeight = 1080;
                        break;
                }
            }

            // GetOriginalMetadata must give metadata with at least one stream here.
            IPropertyContainer pc = this.GetOriginalMetadata(fileUri).GetStreamMetadata(0);
            var key = PropertyKeyFactory.Create(PredefinedPropertyKey.VideoDimensions);
            if (pc.HasProperty(key))
            {
                var videoDimensions = pc.GetDimension(key);
                width = videoDimensions.Width;
                height = videoDimensions.Height;

                // Limit the resolution to a maximum resolution, while keeping the aspect ratio intact.
                if (width >= maxWidth || height >= maxHeight)
                {
                    // This is essentially the same as !(width/height >= maxWidth/maxHeight), but using only integers so we
                    // avoid some number precision/rounding issues that could otherwise break in possibly unexpected ways.
                    if (width * maxHeight > height * maxWidth)
                    {
                        // In a 1920 by 1080 box, 3840 by 1600 gives 3840·1080 = 4,147,200 >
                        // 1600·1920 = 3,072,000, so width 1920 and height 1600·1920/3840 = 800.
                        // 4000 by 3000 gives 4,320,000 < 5,760,000, so height 1080 and width
                        // 4000·1080/3000 = 1440; integer division truncates.
                        width = maxWidth;
                        height = videoDimensions.Height * width / videoDimensions.Width;
                    }
                    else
                    {
                        height = maxHeight;
                        width = videoDimensions.Width * height / videoDimensions.Height;
                    }
                }
            }
            else
            {
                width = maxWidth;
                height = maxHeight;
            }
        }

        /// <summary>
        /// Describes an audio variant of transcodeType: duration, estimated bitrate and size, MIME
        /// type and format, selected source tags, and one AUDIO stream of 16-bit samples. It
        /// returns null when the source has no stream metadata or no duration. The MIME type
        /// becomes the HLS type when the device takes HLS for audio, and no FormatName is set then.
        /// </summary>
        private IObjectMetadata GetTranscodedMusicMetadata(DLNAAudioTranscodeStreamType transcodeType)
        {
            IObjectMetadata originalMetadata = this.GetOriginalMetadata(this.Uri);
            if (originalMetadata == null || !originalMetadata.HasStreamMetadata())
            {
                return null;
            }

            int sampleRate = GetTranscodedAudioSampleRate();
            int channels = GetTranscodedAudioChannels();
            double durationSeconds = -1.0;

            var key = PropertyKeyFactory.Create(PredefinedPropertyKey.Duration);
            if (originalMetadata.GeneralMetadata.HasProperty(key))
            {
                durationSeconds = originalMetadata.GeneralMetadata.GetDouble(key);
            }
            else
            {
                var formatDurationKey = PropertyKeyFactory.Create(PredefinedPropertyKey.FormatDuration);
                if (originalMetadata.GeneralMetadata.HasProperty(formatDurationKey))
                {
                    durationSeconds = originalMetadata.GeneralMetadata.GetDouble(formatDurationKey);
                }
            }

            if (durationSeconds < 0.0)
            {
                return null;
            }

            // The default estimate is 16-bit PCM at the source-derived rate: 60 s of 44,100 Hz
            // stereo gives 1,411,200 bps and 44,100·60·2·2 = 10,584,000 bytes. Types not listed in
            // the switch below, such as MPGAINASF, keep it.
            int transcodedBitsPerSecond = sampleRate * channels * 16;           // 1.411 mbps (LPCM)
            long transcodedSize = Convert.ToInt64(sampleRate * durationSeconds) * channels * 2;

            switch (transcodeType)
            {
                case DLNAAudioTranscodeStreamType.LCAACTTS_LOW:
                    sampleRate = 44100;
                    transcodedBitsPerSecond = 128000;                           // 128.0 kbps
                    // Compressed sizes add 1%: 60 s of LCAACTTS_LOW is 60,000·1.01·128,000/8,000 =
                    // 969,600 bytes, LCAACTTS adds 65,536 bytes for 1,035,136, and MP3 at 96,000
                    // bps adds nothing, for 720,000.
                    transcodedSize = (long)((long)(durationSeconds * 1000) * 1.01 * transcodedBitsPerSecond / (8 * 1000));
                    break;
                case DLNAAudioTranscodeStreamType.LCAACTTS:
                    sampleRate = 44100;
                    transcodedBitsPerSecond = 128000;
                    transcodedSize = (long)((long)(durationSeconds * 1000) * 1.01 * transcodedBitsPerSecond / (8 * 1000) + (64 * 1024));
                    break;
                case DLNAAudioTranscodeStreamType.MP3:
                    sampleRate = 44100;
                    transcodedBitsPerSecond = 96000;                            // 96.0 kbps
                    transcodedSize = (long)((long)(durationSeconds * 1000) * 1 * transcodedBitsPerSecond / (8 * 1000));
                    break;
                case DLNAAudioTranscodeStreamType.LPCM:
                    // LPCM reports 48,000 Hz and 48,000·2·16 = 1,536,000 bps but keeps the size
                    // computed above from the source-derived rate.
                    sampleRate = 48000;
                    transcodedBitsPerSecond = sampleRate * channels * 16;       // 1.536 mbps (LPCM)
                    break;
                case DLNAAudioTranscodeStreamType.WMA:
                    sampleRate = 44100;
                    transcodedBitsPerSecond = 128000;
                    transcodedSize = (long)((long)(durationSeconds * 1000) * 1.01 * transcodedBitsPerSecond / (8 * 1000));
                    break;
                default:
                    break;
            }

            IObjectMetadata metadata = null;
            metadata = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataStore.CreateEmptyObjectMetadata();

            metadata.GeneralMetadata.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.Duration), durationSeconds);
            metadata.GeneralMetadata.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.Bitrate), transcodedBitsPerSecond); // Important: A conforming device *must* support the header signaled bitrate
            metadata.GeneralMetadata.SetInt64(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatSize), transcodedSize);  // We must have a close approximation of the bitrate *for all data (header+payload)* based on the container format and content. +/- 5% is fine.

            metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.UpnpClass), this.UPnPMediaClass);
            metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.TitleSort), this.DisplayName);
            metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Title), this.DisplayName);
            metadata.GeneralMetadata.SetTimestamp(PropertyKeyFactory.Create(PredefinedPropertyKey.FileCreationTime), this.CreationTime, true);
            metadata.GeneralMetadata.SetTimestamp(PropertyKeyFactory.Create(PredefinedPropertyKey.FileModificationTime), this.ModificationTime, true);
            if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, true, DLNAStreamHelper.IsDLNATranscoding, false, false))
            {
                metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "application/vnd.apple.mpegURL");
            }
            else
            {
                switch (transcodeType)
                {
                    case DLNAAudioTranscodeStreamType.LCAACTTS_LOW:
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "audio/x-aac");            // Comply DLNA 1.5 audio_adts_class
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatName), "AAC_ADTS");
                        break;
                    case DLNAAudioTranscodeStreamType.LCAACTTS:
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "audio/vnd.apple.mpegURL");
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatName), "MPEG2_TTS");
                        break;
                    case DLNAAudioTranscodeStreamType.MPGAINASF:
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "audio/wav");
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatName), "WAVE");
                        break;
                    case DLNAAudioTranscodeStreamType.LPCM:
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "audio/L16");
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatName), "LPCM");          // LPCM is equal to WAVE
                        break;
                    case DLNAAudioTranscodeStreamType.MP3:
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "audio/mp3");
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatName), "MP3");
                        break;
                    case DLNAAudioTranscodeStreamType.WMA:
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "audio/x-ms-wma");          // Comply DLNA 1.5 audio_wma_class
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatName), "ASF");
                        break;
                    default:
                        break;
                }
            }

            this.ConditionalTransferProperty(PredefinedPropertyKey.Album, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.Genre, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.AlbumArtist, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.TrackNumber, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.AudioSamplesPerVideoFrame, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.SourcePixelDimension, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.Pixels, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.CameraDateTime, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.Artist, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            // Carries over the art flag GetOriginalMetadata may have set.
            this.ConditionalTransferProperty(PredefinedPropertyKey.UpnpArt, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);

            IPropertyContainer audio = new PropertyContainer();
            audio.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.StreamType), "AUDIO");
            audio.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.Bitrate), transcodedBitsPerSecond);
            audio.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.SamplingRate), sampleRate);
            audio.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.AudioSampleSize), 16);
            audio.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.AudioChannels), channels);
            switch (transcodeType)
            {
                case DLNAAudioTranscodeStreamType.LCAACTTS_LOW:
                    audio.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "AAC_ADTS");
                    break;
                case DLNAAudioTranscodeStreamType.LCAACTTS:
                    audio.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "MPEG2_TTS");
                    break;
                case DLNAAudioTranscodeStreamType.LPCM:
                    audio.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "LPCM");
                    break;
                case DLNAAudioTranscodeStreamType.WMA:
                    audio.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "WMA");
                    break;
                case DLNAAudioTranscodeStreamType.MP3:
                    audio.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "MPEG1_L3");
                    break;
                case DLNAAudioTranscodeStreamType.MPGAINASF:
                    audio.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "WAVE");
                    break;
                default:
                    break;
            }

            metadata.AppendStream(audio);

            return metadata;
        }

        /// <summary>
        /// Rounds the first stream's sampling rate to 44,100 or 48,000, splitting at their midpoint
        /// 46,050: 22,050 and 44,100 give 44,100, while 48,000 and 96,000 give 48,000. Without
        /// stream metadata, or without the property, the result is 48,000.
        /// </summary>
        private int GetTranscodedAudioSampleRate()
        {
            int sampleRate = 48000;

            IObjectMetadata originalMetadata = this.GetOriginalMetadata(this.Uri);
            if (originalMetadata == null || !originalMetadata.HasStreamMetadata())
            {
                return sampleRate;
            }

            IPropertyContainer pc = originalMetadata.GetStreamMetadata(0);
            IPropertyKey samplingRateKey = PropertyKeyFactory.Create(PredefinedPropertyKey.SamplingRate);

            if (pc.HasProperty(samplingRateKey))
            {
                sampleRate = pc.GetInt32(samplingRateKey);
            }

            if (sampleRate <= 46050)
            {
                sampleRate = 44100;
            }
            else
            {
                sampleRate = 48000;
            }

            return sampleRate;
        }

        /// <summary>
        /// Every path returns 2: mono and multichannel counts are turned into stereo, and a missing
        /// value or stream defaults to 2.
        /// </summary>
        private int GetTranscodedAudioChannels()
        {
            int channels = 2;

            IObjectMetadata originalMetadata = this.GetOriginalMetadata(this.Uri);
            if (originalMetadata == null || !originalMetadata.HasStreamMetadata())
            {
                return channels;
            }

            IPropertyContainer pc = originalMetadata.GetStreamMetadata(0);
            IPropertyKey channelsKey = PropertyKeyFactory.Create(PredefinedPropertyKey.AudioChannels);

            if (pc.HasProperty(channelsKey))
            {
                channels = pc.GetInt32(channelsKey);
            }

            if (channels <= 1 || channels > 2)
            {
                channels = 2;
            }

            return channels;
        }

        /// <summary>
        /// Looks up video and audio bits per second for a type and resolution. An unknown
        /// resolution gives AVC its Quality pair and MPEG-2 its Middle pair, WMV ignores
        /// resolution, and any other type leaves both at 0. Example: MPEG-2 at Performance gives
        /// 8,000,000 and 192,000.
        /// </summary>
        private static void GetVideoTranscodeBitrate(DLNAVideoTranscodeStreamType transcodeType, TranscodeResolution transcodeResolution, out int videobitrate, out int audiobitrate)
        {
            videobitrate = 0;
            audiobitrate = 0;

            switch (transcodeType)
            {
                case DLNAVideoTranscodeStreamType.AVC:
                    switch (transcodeResolution)
                    {
                        case TranscodeResolution.Quality:
                            videobitrate = UPnPFileItem.AVCQualityVideoBitrate;
                            audiobitrate = UPnPFileItem.AVCQualityAudioBitrate;

                            break;
                        case TranscodeResolution.Middle:
                            videobitrate = UPnPFileItem.AVCMiddleVideoBitrate;
                            audiobitrate = UPnPFileItem.AVCMiddleAudioBitrate;

                            break;
                        case TranscodeResolution.Performance:
                            videobitrate = UPnPFileItem.AVCPerformanceVideoBitrate;
                            audiobitrate = UPnPFileItem.AVCPerformanceAudioBitrate;

                            break;
                        default:
                            videobitrate = UPnPFileItem.AVCQualityVideoBitrate;
                            audiobitrate = UPnPFileItem.AVCQualityAudioBitrate;
                            break;
                    }

                    break;
                case DLNAVideoTranscodeStreamType.MPEG2:
                    switch (transcodeResolution)
                    {
                        case TranscodeResolution.Quality:
                            videobitrate = UPnPFileItem.mpegTTSQualityVideoBitrate;
                            audiobitrate = UPnPFileItem.mpegTTSQualityAudioBitrate;
                            break;
                        case TranscodeResolution.Middle:
                            videobitrate = UPnPFileItem.mpegTTSMiddleVideoBitrate;
                            audiobitrate = UPnPFileItem.mpegTTSMiddleAudioBitrate;

                            break;
                        case TranscodeResolution.Performance:
                            videobitrate = UPnPFileItem.mpegTTSPerformanceVideoBitrate;
                            audiobitrate = UPnPFileItem.mpegTTSPerformanceAudioBitrate;
                            break;
                        default:
                            videobitrate = UPnPFileItem.mpegTTSMiddleVideoBitrate;
                            audiobitrate = UPnPFileItem.mpegTTSMiddleAudioBitrate;
                            break;
                    }

                    break;
                case DLNAVideoTranscodeStreamType.WMV:
                    videobitrate = UPnPFileItem.wmvVideoBitrate;
                    audiobitrate = UPnPFileItem.wmvAudioBitrate;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Describes a video variant: duration, estimated size and overall bitrate, MIME type and
        /// format, and one VIDEO plus one AUDIO stream at 48,000 Hz stereo. The width comes from
        /// the resolution, smaller when the device is a mobile device and isTV is false, and the
        /// height from the source aspect ratio. It returns null without stream metadata or a
        /// duration.
        /// </summary>
        private IObjectMetadata GetTranscodedVideoMetadata(DLNAVideoTranscodeStreamType transcodeType, TranscodeResolution transcodeResolution, bool isTV)
        {
            IObjectMetadata originalMetadata = this.GetOriginalMetadata(this.Uri);
            if (originalMetadata == null || !originalMetadata.HasStreamMetadata())
            {
                return null;
            }

            int sampleRate = 48000;
            int channels = 2;
            double durationSeconds = -1.0;

            var key = PropertyKeyFactory.Create(PredefinedPropertyKey.Duration);

            if (originalMetadata.GeneralMetadata.HasProperty(key))
            {
                durationSeconds = originalMetadata.GeneralMetadata.GetDouble(key);
            }
            else
            {
                var formatDurationKey = PropertyKeyFactory.Create(PredefinedPropertyKey.FormatDuration);

                if (originalMetadata.GeneralMetadata.HasProperty(formatDurationKey))
                {
                    durationSeconds = originalMetadata.GeneralMetadata.GetDouble(formatDurationKey);
                }
            }

            if (durationSeconds < 0.0)
            {
                return null;
            }

            int transcodedVideoBitsPerSecond = UPnPFileItem.mpegTTSMiddleVideoBitrate;
            int transcodedAudioBitsPerSecond = UPnPFileItem.mpegTTSMiddleAudioBitrate;

            double aspectRatio = 16.0 / 9.0;      // Default target value for transcoding
            double transcodedFramerate = 29.97;
            int transcodedVideoWidth = 1920;
            int transcodedVideoHeight = 1080;

            // An unknown resolution keeps the starting width of 1920.
            switch (transcodeResolution)
            {
                case TranscodeResolution.Quality:
                    if (DLNAStreamHelper.IsMobileDevice(CommonSettings.Instance.DLNACurrentDeviceType) && !isTV)
                    {
                        transcodedVideoWidth = 1280;
                    }
                    else
                    {
                        transcodedVideoWidth = 1920;
                    }

                    break;

                case TranscodeResolution.Middle:
                    if (DLNAStreamHelper.IsMobileDevice(CommonSettings.Instance.DLNACurrentDeviceType) && !isTV)
                    {
                        transcodedVideoWidth = 640;
                    }
                    else
                    {
                        transcodedVideoWidth = 1280;
                    }

                    break;

                case TranscodeResolution.Performance:
                    if (DLNAStreamHelper.IsMobileDevice(CommonSettings.Instance.DLNACurrentDeviceType) && !isTV)
                    {
                        transcodedVideoWidth = 320;
                    }
                    else
                    {
                        transcodedVideoWidth = 640;
                    }

                    break;
            }

            IPropertyContainer pc = originalMetadata.GetStreamMetadata(0);
            IPropertyKey aspectRatioKey = PropertyKeyFactory.Create(PredefinedPropertyKey.AspectRatio);

            if (pc != null && pc.HasProperty(aspectRatioKey))
            {
                aspectRatio = pc.GetDouble(aspectRatioKey);

                // A zero aspect ratio is treated as square.
                if (aspectRatio == 0.0)
                {
                    aspectRatio = 1.0;
                }
            }

            // Height is width over aspect ratio, truncated, then raised to a multiple of 4: 1280
            // at 16:9 gives 720, while 1280 at 1.85 gives 691, raised to 692.
            transcodedVideoHeight = (int)(transcodedVideoWidth / aspectRatio);

            if (transcodedVideoHeight % 4 != 0)
            {
                transcodedVideoHeight += 4 - (transcodedVideoHeight % 4);     // Avoid odd values, use height MOD 4 == 0
            }

            // A height above 1080 drops the width to the Middle value and also writes Middle into
            // the shared DLNATranscodeResolution used by later transcodes and metadata. A 9:16
            // source at Quality gives 3413, raised to 3416; width 1280 then gives 2276. The
            // bitrates below still follow the transcodeResolution argument.
            if (transcodedVideoHeight > 1080)
            {
                DLNAStreamHelper.DLNATranscodeResolution = TranscodeResolution.Middle;
                if (DLNAStreamHelper.IsMobileDevice(CommonSettings.Instance.DLNACurrentDeviceType) && !isTV)
                {
                    transcodedVideoWidth = 640;
                }
                else
                {
                    transcodedVideoWidth = 1280;
                }

                transcodedVideoHeight = (int)(transcodedVideoWidth / aspectRatio);
                if (transcodedVideoHeight % 4 != 0)
                {
                    transcodedVideoHeight += 4 - (transcodedVideoHeight % 4);      // Avoid odd values, use height MOD 4 == 0
                }
            }

            switch (transcodeType)
            {
                case DLNAVideoTranscodeStreamType.AVC:
                    // AVC reports a whole 30 fps; the other types keep 29.97.
                    transcodedFramerate = 30.00;      // Fractional values are not allowed, use 30 fps (regardless of 50 or 60 Hz systems)
                    UPnPFileItem.GetVideoTranscodeBitrate(DLNAVideoTranscodeStreamType.AVC, transcodeResolution, out transcodedVideoBitsPerSecond, out transcodedAudioBitsPerSecond);
                    break;
                case DLNAVideoTranscodeStreamType.MPEG2:
                    UPnPFileItem.GetVideoTranscodeBitrate(DLNAVideoTranscodeStreamType.MPEG2, transcodeResolution, out transcodedVideoBitsPerSecond, out transcodedAudioBitsPerSecond);
                    break;
                case DLNAVideoTranscodeStreamType.WMV:
                    UPnPFileItem.GetVideoTranscodeBitrate(DLNAVideoTranscodeStreamType.WMV, transcodeResolution, out transcodedVideoBitsPerSecond, out transcodedAudioBitsPerSecond);
                    break;
                default:
                    break;
            }

            // Size is duration × 1.10 × total bitrate / 8 plus 131,072 bytes, and the overall
            // bitrate is derived back from it. MPEG-2 Middle for 60 s gives 60·1.10·10,256,000/8 +
            // 131,072 = 84,743,072 bytes and 11,299,076 bps.
            long transcodedSize = (long)(durationSeconds * 1.10 * (transcodedVideoBitsPerSecond + transcodedAudioBitsPerSecond) / 8 + (128 * 1024)); // Bitrate estimation in number of bytes, with extra 128KB for safety

            // Bitrate calculation according to the formula used for transcoding (limit to a max value), reverse calculation
            int transcodedBitsPerSecond = (int)(transcodedSize * 8 / durationSeconds);

            IObjectMetadata metadata = null;
            metadata = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataStore.CreateEmptyObjectMetadata();
            metadata.GeneralMetadata.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.Duration), durationSeconds);
            metadata.GeneralMetadata.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.Bitrate), transcodedBitsPerSecond); // Important: A conforming device *must* support the header signaled bitrate
            metadata.GeneralMetadata.SetInt64(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatSize), transcodedSize);  // We must have a close approximation of the bitrate *for all data (header+payload)* based on the container format and content. +/- 5% is fine.

            metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.UpnpClass), this.UPnPMediaClass);
            metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.TitleSort), this.DisplayName);
            metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Title), this.DisplayName);
            metadata.GeneralMetadata.SetTimestamp(PropertyKeyFactory.Create(PredefinedPropertyKey.FileCreationTime), this.CreationTime, true);
            metadata.GeneralMetadata.SetTimestamp(PropertyKeyFactory.Create(PredefinedPropertyKey.FileModificationTime), this.ModificationTime, true);
            // With HLS the MIME type is the HLS playlist type and no FormatName is set.
            if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, false, false, true, DLNAStreamHelper.IsDLNATranscoding))
            {
                metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "application/vnd.apple.mpegURL");
            }
            else
            {
                switch (transcodeType)
                {
                    case DLNAVideoTranscodeStreamType.AVC:
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "video/vnd.apple.mpegURL");
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatName), "MPEG2_TTS");
                        break;
                    case DLNAVideoTranscodeStreamType.MPEG2:
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "video/vnd.dlna.mpeg-tts");
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatName), "MPEG2_TTS");                   // ISO/IEC 13818-1:2000 of 15. December 2000 MPEG TS Video Class
                        break;
                    case DLNAVideoTranscodeStreamType.WMV:
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "video/x-ms-wmv");
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatName), "ASF");                         // Comply DLNA 1.5 video_wmv_class
                        break;
                    case DLNAVideoTranscodeStreamType.MP4:
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "video/mp4");
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatName), "MPEG4");
                        break;
                    default:
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "video/vnd.dlna.mpeg-tts");
                        metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.FormatName), "MPEG2_TTS");                   // ISO/IEC 13818-1:2000 of 15. December 2000 MPEG TS Video Class
                        break;
                }
            }

            this.ConditionalTransferProperty(PredefinedPropertyKey.Pixels, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);
            this.ConditionalTransferProperty(PredefinedPropertyKey.UpnpArt, originalMetadata.GeneralMetadata, metadata.GeneralMetadata);

            IPropertyContainer video = new PropertyContainer();
            video.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.StreamType), "VIDEO");
            video.SetDimension(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoDimensions), new Dimension { Width = transcodedVideoWidth, Height = transcodedVideoHeight });
            video.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.AspectRatio), aspectRatio);
            video.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.Bitrate), transcodedVideoBitsPerSecond);
            video.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.FrameRate), transcodedFramerate);
            video.SetBoolean(PropertyKeyFactory.Create(PredefinedPropertyKey.IsHDVContent), false);

            switch (transcodeType)
            {
                case DLNAVideoTranscodeStreamType.AVC:
                    video.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "MPEG4_H264");              // Comply DLNA 1.5 avc_mp4_class
                    break;
                case DLNAVideoTranscodeStreamType.MPEG2:
                    video.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "MPEG2");                  // Comply DLNA 1.5 mp4_mpeg2_video_class
                    break;
                case DLNAVideoTranscodeStreamType.WMV:
                    video.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "WMV");
                    break;
                case DLNAVideoTranscodeStreamType.MP4:
                    video.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "MPEG4_H264");            // Comply DLNA 1.5 avc_mp4_class
                    break;
                default:
                    video.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "MPEG2");
                    break;
            }

            metadata.AppendStream(video);

            IPropertyContainer audio = new PropertyContainer();
            audio.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.StreamType), "AUDIO");
            audio.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.Bitrate), transcodedAudioBitsPerSecond);
            audio.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.SamplingRate), sampleRate);
            audio.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.AudioSampleSize), 16);
            audio.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.AudioChannels), channels);
            switch (transcodeType)
            {
                case DLNAVideoTranscodeStreamType.AVC:
                    audio.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "AAC");                    // Comply DLNA 1.5 avc_mp4_class
                    break;
                case DLNAVideoTranscodeStreamType.MPEG2:
                    audio.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "MPEG1_L2");               // Comply DLNA 1.5 mp4_mpeg2_video_class
                    break;
                case DLNAVideoTranscodeStreamType.WMV:
                    audio.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "WMA");
                    break;
                case DLNAVideoTranscodeStreamType.MP4:
                    audio.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "AAC");
                    break;
                default:
                    audio.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.VideoType), "MPEG1_L2");               // Comply DLNA 1.5 mp4_mpeg2_video_class
                    break;
            }

            metadata.AppendStream(audio);

            return metadata;
        }

        /// <summary>
        /// Opens fileName and resizes it into the box GetTranscodedImageResolution gives for
        /// resIndex; any exception is logged and gives null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private IStream OpenTranscodedImageStream(string fileName, int resIndex)
        {
            try
            {
                Trace.TraceInformation("OpenTranscodedImageStream {0}\r\n", fileName);
                IStream orgStream = DLNAStreamHelper.OpenOriginalAsStream(fileName);

                int width = 0;
                int height = 0;
                this.GetTranscodedImageResolution(resIndex, out width, out height, new Uri(fileName));

                return DLNAStreamHelper.ResizePhoto(orgStream, width, height);
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }

            return null;
        }

        /// <summary>
        /// Starts a real-time audio transcode of sourceUri to transcodeType and returns its stream,
        /// or null when sourceUri is null or anything fails, which is logged. Output is stereo at a
        /// fixed rate: 44,100 Hz for the AAC types, MP3 and WMA at 128,000, 96,000 and 128,000 bps,
        /// and 48,000 Hz for LPCM at 1,536,000. Types without their own entry, such as MPGAINASF,
        /// use 44,100 Hz PCM rates, and the profile name falls back to LPCM for unlisted types.
        /// Unlike the metadata, the rate is not taken from the source.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static IStream OpenTranscodedMusicStream(DLNAAudioTranscodeStreamType transcodeType, Uri sourceUri, IObjectMetadata metadata)
        {
            if (sourceUri == null)
            {
                return null;
            }

            IStream dlnaAudioStream = null;

            try
            {
                if (sourceUri == null)
                {
                    return null;
                }

                Trace.TraceInformation("Open Transcoded Music Stream Stream Type = {0} File {1}", CommonSettings.Instance.DLNAAudioTranscodeStreamType, sourceUri.LocalPath);

                int sampleRate = 44100;
                int channels = 2;
                int bitsPerSecond = sampleRate * channels * 16;

                switch (transcodeType)
                {
                    case DLNAAudioTranscodeStreamType.LCAACTTS_LOW:
                        sampleRate = 44100;
                        bitsPerSecond = 128000;
                        break;
                    case DLNAAudioTranscodeStreamType.LCAACTTS:
                        sampleRate = 44100;
                        bitsPerSecond = 128000;
                        break;
                    case DLNAAudioTranscodeStreamType.MP3:
                        sampleRate = 44100;
                        bitsPerSecond = 96000;
                        break;
                    case DLNAAudioTranscodeStreamType.LPCM:
                        sampleRate = 48000;
                        bitsPerSecond = sampleRate * channels * 16;
                        break;
                    case DLNAAudioTranscodeStreamType.WMA:
                        sampleRate = 44100;
                        bitsPerSecond = 128000;
                        break;
                    default:
                        sampleRate = 44100;
                        bitsPerSecond = sampleRate * channels * 16;
                        break;
                }

                // The realtime profile is made from its type, named for the target, then given
                // bitrate, channels and rate; a video bitrate of 0 makes it audio only.
                NMTTranscoderLib.INMTranscoderProfileFactory profileFactory = new NMTTranscoderLib.NMTranscoderProfileFactoryClass();
                NMTTranscoderLib.INMTranscoderProfileRealTime profile = profileFactory.CreateProfile("NMT.ProfileType.Realtime..{1A6FA1EE-3183-46fd-B97C-0306DF361BE1}", "") as NMTTranscoderLib.INMTranscoderProfileRealTime;
                switch (transcodeType)
                {
                    case DLNAAudioTranscodeStreamType.LPCM:
                        profile.SetProfileName("NMT.ProfileName.LPCM.Realtime..{FCCED338-A60A-4fe1-B129-551888AABA8D}");
                        break;
                    case DLNAAudioTranscodeStreamType.LCAACTTS_LOW:
                        profile.SetProfileName("NMT.ProfileName.LCAAC.Realtime..{A2842884-E2D2-47e0-BDFE-89058E36AF3A}");
                        break;
                    case DLNAAudioTranscodeStreamType.LCAACTTS:
                        profile.SetProfileName("NMT.ProfileName.LCAAC_TTS.Realtime..{F0F7FC72-D4C2-4E5F-877C-2A18708744D5}");
                        break;
                    case DLNAAudioTranscodeStreamType.MPGAINASF:
                        profile.SetProfileName("NMT.ProfileName.PCMWave.Realtime..{B88FC48E-C0F7-4f39-9E96-38D6C842FB17}");
                        break;
                    case DLNAAudioTranscodeStreamType.WMA:
                        profile.SetProfileName("NMT.ProfileName.WMA.Realtime..{EDA14756-7363-41e4-BD86-EC2EB989FCAF}");
                        break;
                    case DLNAAudioTranscodeStreamType.MP3:
                        profile.SetProfileName("NMT.ProfileName.MP3.Realtime..{28B6B35C-D736-4998-8578-D1B1480432D3}");
                        break;
                    default:
                        profile.SetProfileName("NMT.ProfileName.LPCM.Realtime..{FCCED338-A60A-4fe1-B129-551888AABA8D}");
                        break;
                }

                profile.SetAudioBitrate(bitsPerSecond);
                profile.SetAudioChannels(channels);
                profile.SetAudioSamplerate(sampleRate);

                profile.SetUseConstantBitrate(true);
                profile.SetVideoBitrate(0);

                dlnaAudioStream = GetTranscodedStreamForProfile(profile, sourceUri, metadata);

                if (Marshal.IsComObject(profile)) Marshal.ReleaseComObject(profile);
                if (Marshal.IsComObject(profileFactory)) Marshal.ReleaseComObject(profileFactory);
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }

            return dlnaAudioStream;
        }

        /// <summary>
        /// Starts a real-time video transcode of sourceUri and returns its stream, or null on a
        /// null URI or any failure, which is logged. The type picks profile name and bitrates. The
        /// width comes from resolution and type, AVC taking the smaller row (1280, 640, 320 against
        /// 1920, 1280, 640, with an unknown resolution keeping 1280), and the height from the first
        /// stream's aspect ratio in metadata, 16:9 when absent. Output is stereo 48,000 Hz,
        /// constant bitrate, deinterlaced and frame-rate converted, at 30 fps for AVC and 29.97
        /// otherwise.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static IStream OpenTranscodedVideoStream(DLNAVideoTranscodeStreamType transcodeType, TranscodeResolution transcodeResolution, Uri sourceUri, IObjectMetadata metadata)
        {
            if (sourceUri == null)
            {
                return null;
            }

            IStream dlnaVideoStream = null;

            try
            {
                if (sourceUri == null)
                {
                    return null;
                }

                Trace.TraceInformation("Open Transcoded Video stream {0} curTime = {1}", sourceUri.LocalPath, DateTime.Now.ToString(CultureInfo.InvariantCulture));
                int sampleRate = 48000;
                int channels = 2;

                int videobitrate = UPnPFileItem.mpegTTSMiddleVideoBitrate;
                int audiobitrate = UPnPFileItem.mpegTTSMiddleAudioBitrate;

                double transcodedFramerate = 29.97;
                int transcodedVideoWidth = 1280;
                int transcodedVideoHeight = 720;

                double aspectRatio = 16.0 / 9.0;

                if (metadata != null)
                {
                    IPropertyContainer pc = metadata.GetStreamMetadata(0);
                    IPropertyKey aspectRatioKey = PropertyKeyFactory.Create(PredefinedPropertyKey.AspectRatio);

                    if (pc != null && pc.HasProperty(aspectRatioKey))
                    {
                        aspectRatio = pc.GetDouble(aspectRatioKey);

                        if (aspectRatio == 0.0)
                        {
                            aspectRatio = 1.0;
                        }
                    }
                }

                NMTTranscoderLib.INMTranscoderProfileFactory profileFactory = new NMTTranscoderLib.NMTranscoderProfileFactoryClass();
                NMTTranscoderLib.INMTranscoderProfileRealTime profile = profileFactory.CreateProfile("NMT.ProfileType.Realtime..{1A6FA1EE-3183-46fd-B97C-0306DF361BE1}", "") as NMTTranscoderLib.INMTranscoderProfileRealTime;
                switch (transcodeType)
                {
                    case DLNAVideoTranscodeStreamType.MPEG2:
                        profile.SetProfileName("NMT.ProfileName.MPEG2_TTS.Realtime..{B0233F65-91A0-4418-B060-75AC2FB56E3E}");
                        UPnPFileItem.GetVideoTranscodeBitrate(DLNAVideoTranscodeStreamType.MPEG2, transcodeResolution, out videobitrate, out audiobitrate);
                        break;
                    case DLNAVideoTranscodeStreamType.AVC:
                        profile.SetProfileName("NMT.ProfileName.AVCAAC_TTS.Realtime..{5735AFBF-CB2E-4492-9DA3-08B7E1640430}");
                        UPnPFileItem.GetVideoTranscodeBitrate(DLNAVideoTranscodeStreamType.AVC, transcodeResolution, out videobitrate, out audiobitrate);
                        transcodedFramerate = 30.00;
                        break;
                    case DLNAVideoTranscodeStreamType.WMV:
                        profile.SetProfileName("NMT.ProfileName.WMV.Advanced.Realtime..{7193B317-F03F-4296-BEDB-BB76A286AE8A}");
                        UPnPFileItem.GetVideoTranscodeBitrate(DLNAVideoTranscodeStreamType.WMV, transcodeResolution, out videobitrate, out audiobitrate);
                        break;
                    default:
                        profile.SetProfileName("NMT.ProfileName.MPEG2_TTS.Realtime..{B0233F65-91A0-4418-B060-75AC2FB56E3E}");
                        // Other types use the MPEG-2 TTS profile but take the bitrates of the
                        // configured video type.
                        UPnPFileItem.GetVideoTranscodeBitrate(CommonSettings.Instance.DLNAVideoTranscodeStreamType, transcodeResolution, out videobitrate, out audiobitrate);
                        break;
                }

                switch (transcodeResolution)
                {
                    case TranscodeResolution.Quality:
                        if (transcodeType == DLNAVideoTranscodeStreamType.AVC)
                        {
                            transcodedVideoWidth = 1280;
                        }
                        else
                        {
                            transcodedVideoWidth = 1920;
                        }

                        break;

                    case TranscodeResolution.Middle:
                        if (transcodeType == DLNAVideoTranscodeStreamType.AVC)
                        {
                            transcodedVideoWidth = 640;
                        }
                        else
                        {
                            transcodedVideoWidth = 1280;
                        }

                        break;
                    case TranscodeResolution.Performance:
                        if (transcodeType == DLNAVideoTranscodeStreamType.AVC)
                        {
                            transcodedVideoWidth = 320;
                        }
                        else
                        {
                            transcodedVideoWidth = 640;
                        }

                        break;
                }

                // Height follows the same truncate-then-round-up-to-4 rule as
                // GetTranscodedVideoMetadata.
                transcodedVideoHeight = (int)(transcodedVideoWidth / aspectRatio);

                if (transcodedVideoHeight % 4 != 0)
                {
                    transcodedVideoHeight += 4 - (transcodedVideoHeight % 4);     // Avoid odd values, use height MOD 4 == 0
                }

                // Extra shrinking applies only when the aspect ratio is exactly 9/16, that is
                // 0.5625. AVC Quality: 1280/0.5625 gives 2275, raised to 2276, so width 576 gives
                // 1024. MPEG-2 Quality: 3413 becomes 3416, width 1080 gives 1920, still above
                // 1080, so width 576 gives 1024.
                if (transcodedVideoHeight > 1080 && Math.Abs(aspectRatio - 9.0 / 16.0) <= 0)
                {
                    if (transcodeType == DLNAVideoTranscodeStreamType.AVC)
                    {
                        transcodedVideoWidth = 576;
                    }
                    else
                    {
                        transcodedVideoWidth = 1080;
                    }

                    transcodedVideoHeight = (int)(transcodedVideoWidth / aspectRatio);
                    if (transcodedVideoHeight % 4 != 0)
                    {
                        transcodedVideoHeight += 4 - (transcodedVideoHeight % 4);      // Avoid odd values, use height MOD 4 == 0
                    }

                    // Support up to 1080 height to limit the usage of encoders for consideration of clients performance
                    if (transcodedVideoHeight > 1080)
                    {
                        transcodedVideoWidth = 576;
                        transcodedVideoHeight = (int)(transcodedVideoWidth / aspectRatio);
                        if (transcodedVideoHeight % 4 != 0)
                        {
                            transcodedVideoHeight += 4 - (transcodedVideoHeight % 4);      // Avoid odd values, use height MOD 4 == 0
                        }
                    }
                }

                // If the transcoded resolution exceeds 2048x2048, limit it to 2048x2048
                transcodedVideoWidth = Math.Min(transcodedVideoWidth, 2048);
                transcodedVideoHeight = Math.Min(transcodedVideoHeight, 2048);

                profile.SetTvFormat("");
                profile.SetQuality(1.0);
                profile.SetAudioBitrate(audiobitrate);
                profile.SetAudioChannels(channels);
                profile.SetAudioSamplerate(sampleRate);
                profile.SetUseConstantBitrate(true);
                profile.SetVideoBitrate(videobitrate);
                profile.SetKeepAspectRatio(true);
                profile.SetVideoFrameRate(transcodedFramerate);
                profile.SetVideoDeinterlace(true);
                profile.SetResolutionX(transcodedVideoWidth);
                profile.SetResolutionY(transcodedVideoHeight);

                NMTTranscoderLib.INMTranscoderProfileExtensionVideo videoEx = profile.GetProfileExtension("NMT.ProfileExtension.Video..{669F309A-FECA-43ec-AC09-F48FCADDA367}") as NMTTranscoderLib.INMTranscoderProfileExtensionVideo;
                if (videoEx != null)
                {
                    videoEx.SetFramerateConvertorMethod("FramerateConversion.Standard");
                    videoEx.SetDeinterlaceFlag("Always");
                    // The display aspect ratio is forced to the output size itself.
                    videoEx.SetAspectRatioFlag("Force");
                    videoEx.SetAspectRatioX(transcodedVideoWidth);
                    videoEx.SetAspectRatioY(transcodedVideoHeight);
                }

                // Same TTS rule as in GetTranscoderProfile: TTS mode for every device type except
                // the one tested below.
                if (transcodeType == DLNAVideoTranscodeStreamType.MPEG2)
                {
                    //
                    // Set TSMUX's TTS Option
                    //
                    NMTTranscoderLib.INMTranscoderProfileExtensionTsMuxer tsMux = profile.GetProfileExtension("NMT.ProfileExtension.TsMuxer..{0E21141C-1DD1-4A24-BF65-EC5293FCA441}") as NMTTranscoderLib.INMTranscoderProfileExtensionTsMuxer;
                    if (tsMux != null)
                    {
                        if (CommonSettings.Instance.DLNACurrentDeviceType == DLNADeviceType.Chromecast)
                        {
                            tsMux.SetTTSMode(false);
                        }
                        else
                        {
                            tsMux.SetTTSMode(true);
                        }

                        if (Marshal.IsComObject(tsMux)) Marshal.ReleaseComObject(tsMux);
                    }
                }

                dlnaVideoStream = GetTranscodedStreamForProfile(profile, sourceUri, metadata);

                if (Marshal.IsComObject(videoEx)) Marshal.ReleaseComObject(videoEx);
                if (Marshal.IsComObject(profile)) Marshal.ReleaseComObject(profile);
                if (Marshal.IsComObject(profileFactory)) Marshal.ReleaseComObject(profileFactory);
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }

            return dlnaVideoStream;
        }

        /// <summary>
        /// Copies one property from source to target when both containers exist and the value is
        /// present and of a handled type: string, Dimension, double, Int64, int, DateTime or bool.
        /// Other value types are skipped without notice, and timestamps are written with the same
        /// true flag used for the item's own times.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        private void ConditionalTransferProperty(PredefinedPropertyKey propKey, IPropertyContainer source, IPropertyContainer target)
        {
            IPropertyKey key = PropertyKeyFactory.Create(propKey);

            if (source != null && target != null)
            {
                object val = source.TryGetObject(key);
                if (val != null)
                {
                    if (val is string)
                    {
                        target.SetString(key, val as string);
                    }
                    else if (val is Dimension)
                    {
                        target.SetDimension(key, (Dimension)val);
                    }
                    else if (val is double)
                    {
                        target.SetDouble(key, (double)val);
                    }
                    else if (val is Int64)
                    {
                        target.SetInt64(key, (Int64)val);
                    }
                    else if (val is int)
                    {
                        target.SetInt32(key, (int)val);
                    }
                    else if (val is DateTime)
                    {
                        target.SetTimestamp(key, (DateTime)val, true);
                    }
                    else if (val is bool)
                    {
                        target.SetBoolean(key, (bool)val);
                    }
                }
            }
        }

        /// <summary>
        /// Standard dispose pattern; suppressing finalization stops a finalizer, if a derived class
        /// has one, from running after an explicit Dispose.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The base version releases nothing; derived classes can override it to free their own
        /// resources when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
