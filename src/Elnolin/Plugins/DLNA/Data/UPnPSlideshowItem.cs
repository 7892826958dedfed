/*
 * Exposes a slideshow, or a copy of an already built timeline, as a video item that a DLNA
 * renderer can fetch in one or more transcoded forms. A list of encoding settings, picked from the
 * current device type and resolution setting, defines the resources. Each index into that list
 * gets its own timeline, real-time transcoder profile and metadata, each built lazily and cached
 * in arrays of the same length. GetTimeline feeds GetTranscoderProfile, and both feed
 * GetTimelineStream and GetObjectMetadata. OpenResourceAsStream either returns a live transcode
 * or, for HLS and mobile-player devices, drives a shared segmenter through static state under a
 * common lock. Dispose releases the cached COM timelines and profiles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.License;
using Ellemex.Library;
using Ellemex.Library.Helper;
using NEE;
using NMCoFoundationLib;
using NMTTranscoderLib;
using Elnolin.Plugins.DLNA.Helper;
using Elnolin.Plugins.DLNA.Properties;
using Elnolin.Plugins.DLNA.Resources;
using Elnolin.Plugins.DLNA.ViewModels;
using Olymp.Sdk;
using Olymp.Sdk.Dialogs;
using Olymp.Sdk.Helper;
using Olymp.Sdk.Properties;
using Olymp.Sdk.ViewModels;

namespace Elnolin.Plugins.DLNA.Data
{
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
    public class UPnPSlideshowItem : IUPnPMediaItem, IDisposable
    {
        /// <summary>
        /// Static, so it is shared by every instance. It holds the last file name opened, so the
        /// streaming event is tracked once per new name rather than on every segment request.
        /// </summary>
        static string lastPlayed;
        /// <summary>
        /// Static name of the slideshow whose HLS segments are currently being produced. It is
        /// compared case-insensitively with m_name to decide whether the segmenter must be
        /// restarted.
        /// </summary>
        static string strNMHSlideShow;
        /// <summary>
        /// Static full name of the last requested index file containing "nmh.m3u8". It is used to
        /// spot a new playlist and to match an end-of-playlist request.
        /// </summary>
        static string strNSPFileName;
        /// <summary>
        /// Set only by the slideshow constructor; it is used to look up the thumbnail reference URI
        /// through Invoke.
        /// </summary>
        private LibraryAdapter m_libraryAdapter;
        /// <summary>
        /// Source for lazily built timelines and for the thumbnail id; it stays null when the
        /// timeline constructor is used.
        /// </summary>
        private Slideshow m_slideshow;
        private string m_name;
        /// <summary>
        /// One entry per resource. Its count fixes the length of the timeline, profile and metadata
        /// arrays and the value of ResourceCount.
        /// </summary>
        private List<EncodingProperties> m_encodingProperties = new List<EncodingProperties>();
        private DateTime m_creationDate = DateTime.MinValue;
        private DateTime m_modificationDate = DateTime.MinValue;
        /// <summary>
        /// Parallel to m_encodingProperties: slot i holds the timeline rendered with entry i's size
        /// and frame rate.
        /// </summary>
        private INeTimeline[] m_timelines;
        /// <summary>
        /// Slot i caches the validated real-time profile for timeline i. It stays null until built,
        /// and after a failed build.
        /// </summary>
        private INMTranscoderProfileRealTime[] m_profiles;
        /// <summary>
        /// Slot i caches the metadata for resource i, filled by GetObjectMetadata.
        /// </summary>
        private IObjectMetadata[] m_metadatas;
        /// <summary>
        /// Cached after the first successful lookup; a null result is looked up again on the next
        /// thumbnail request.
        /// </summary>
        private Uri m_referenceThumbnailUri;
        /// <summary>
        /// Passed as the modification time of the thumbnail query; no code in this class reassigns
        /// it.
        /// </summary>
        private DateTime fileModificationTime = DateTime.MinValue;

        /// <summary>
        /// Filled by CompositionHelper.SatisfyImports, which GetTimeline calls before first use; it
        /// is null until then.
        /// </summary>
        [Import(typeof(INeTimelineProvider))]
        private INeTimelineProvider timelineProvider { get; set; }

        /// <summary>
        /// Builds an item that renders the slideshow lazily. The transcode settings are copied into
        /// DLNAStreamHelper first because InitEncodingProfiles reads the resolution from there. A
        /// null or empty name falls back to the slideshow's own name, and missing timestamps become
        /// DateTime.MinValue.
        /// </summary>
        public UPnPSlideshowItem(Slideshow slideshow, string name, LibraryAdapter libAdapter)
        {
            DLNAStreamHelper.DLNATranscodeResolution = Settings.Default.TranscodeResolution;
            DLNAStreamHelper.DLNATranscodeType = Settings.Default.TranscodeType;
            InitEncodingProfiles();
            m_libraryAdapter = libAdapter;
            // Checked after the profiles are built, so a null argument still leaves the static
            // transcode settings updated before the exception.
            if (m_libraryAdapter == null)
                throw new ArgumentNullException("libAdapter");

            m_slideshow = slideshow;
            if (m_slideshow == null)
                throw new ArgumentNullException("slideshow");

            m_name = string.IsNullOrEmpty(name) ? m_slideshow.Name : name;
            m_creationDate = m_slideshow.CreationTime.HasValue ? m_slideshow.CreationTime.GetValueOrDefault() : DateTime.MinValue;
            m_modificationDate = m_slideshow.ModificationTime.HasValue ? m_slideshow.ModificationTime.GetValueOrDefault() : DateTime.MinValue;
        }

        /// <summary>
        /// Builds an item from an existing timeline. The timeline is serialised to XML once, and
        /// that XML is parsed into a fresh timeline per encoding entry, so each resource gets its
        /// own output format without the caller's timeline being changed here. Every slot is filled
        /// now, so GetTimeline never needs the slideshow or the timeline provider for this item.
        /// </summary>
        public UPnPSlideshowItem(INeTimeline timeline, string name)
        {
            DLNAStreamHelper.DLNATranscodeResolution = Settings.Default.TranscodeResolution;
            DLNAStreamHelper.DLNATranscodeType = Settings.Default.TranscodeType;
            InitEncodingProfiles();
            m_timelines = new INeTimeline[m_encodingProperties.Count()];
            var tlParser = new NeTLParser();
            // The as-cast yields null for any INeTimeline that is not a NeTimeline instance.
            var xmlString = tlParser.Timeline2XMLString(timeline as NeTimeline);

            for (var i = 0; i < m_encodingProperties.Count(); i++)
            {
                m_timelines[i] = new NeTimeline();
                tlParser.XMLString2Timeline(m_timelines[i] as NeTimeline, xmlString);
                this.SetEncodingPropertiesToTimeline(m_encodingProperties[i], m_timelines[i]);
            }

            // The default name comes from the plugin's string resources, and both timestamps are
            // the current UTC time.
            m_name = string.IsNullOrEmpty(name) ? Strings.IDS_PLUGIN_DLNA_SLIDESHOW : name;
            m_creationDate = DateTime.UtcNow;
            m_modificationDate = DateTime.UtcNow;

            // The parser is not kept, so its runtime wrapper is released here.
            if (Marshal.IsComObject(tlParser)) Marshal.ReleaseComObject(tlParser);
        }

        /// <summary>
        /// Fills m_encodingProperties, appending to the list, so it must run once per instance
        /// before any index-based method.
        /// </summary>
        private void InitEncodingProfiles()
        {
            // Bitrates are in bits per second; the size estimate in GetObjectMetadata divides them
            // by 8 to get bytes. MPEG-2 entries use 29.97 frames per second and AVC entries use
            // 30.
            var mpeg2Quality = new EncodingProperties { Width = 1920, Height = 1080, Framerate = 29.97, VideoBitrate = 15000000, StreamType = EStreamType.MPEG2_TTS };
            var mpeg2Middle = new EncodingProperties { Width = 1280, Height = 720, Framerate = 29.97, VideoBitrate = 10000000, StreamType = EStreamType.MPEG2_TTS };
            var mpeg2Performance = new EncodingProperties { Width = 640, Height = 480, Framerate = 29.97, VideoBitrate = 8000000, StreamType = EStreamType.MPEG2_TTS };
            var avcQuality = new EncodingProperties { Width = 1280, Height = 720, Framerate = 30, VideoBitrate = 3000000, StreamType = EStreamType.AVCAAC_TTS };
            var avcMiddle = new EncodingProperties { Width = 640, Height = 480, Framerate = 30, VideoBitrate = 2000000, StreamType = EStreamType.AVCAAC_TTS };
            var avcPerformance = new EncodingProperties { Width = 320, Height = 240, Framerate = 30, VideoBitrate = 1000000, StreamType = EStreamType.AVCAAC_TTS };

            // The first two device types get one AVC entry. The next two get all six entries, in
            // the order MPEG-2 quality, middle and performance, then AVC quality, middle and
            // performance. Any other device gets one MPEG-2 entry. In the single-entry cases, an
            // unlisted resolution setting falls back to the middle entry. For example, Performance
            // on an unlisted device gives 640x480 MPEG-2 at 8,000,000 bit/s.
            switch (CommonSettings.Instance.DLNACurrentDeviceType)
            {
                case DLNADeviceType.SonyPs4:
                case DLNADeviceType.SonyTV:
                    switch (DLNAStreamHelper.DLNATranscodeResolution)
                    {
                        case TranscodeResolution.Quality:
                            m_encodingProperties.Add(avcQuality);
                            break;
                        case TranscodeResolution.Middle:
                            m_encodingProperties.Add(avcMiddle);
                            break;
                        case TranscodeResolution.Performance:
                            m_encodingProperties.Add(avcPerformance);
                            break;
                        default:
                            m_encodingProperties.Add(avcMiddle);
                            break;
                    }
                    break;
                case DLNADeviceType.PrivatePs4:
                case DLNADeviceType.PrivateTV:
                    m_encodingProperties.Add(mpeg2Quality);
                    m_encodingProperties.Add(mpeg2Middle);
                    m_encodingProperties.Add(mpeg2Performance);
                    m_encodingProperties.Add(avcQuality);
                    m_encodingProperties.Add(avcMiddle);
                    m_encodingProperties.Add(avcPerformance);
                    break;
                default:
                    switch (DLNAStreamHelper.DLNATranscodeResolution)
                    {
                        case TranscodeResolution.Quality:
                            m_encodingProperties.Add(mpeg2Quality);
                            break;
                        case TranscodeResolution.Middle:
                            m_encodingProperties.Add(mpeg2Middle);
                            break;
                        case TranscodeResolution.Performance:
                            m_encodingProperties.Add(mpeg2Performance);
                            break;
                        default:
                            m_encodingProperties.Add(mpeg2Middle);
                            break;
                    }
                    break;
            }
        }

        #region IUPnPMediaItem Members

        /// <summary>
        /// Always null; the item is served only through the indexed resource methods.
        /// </summary>
        public Uri Uri
        {
            get { return null; }
        }

        /// <summary>
        /// Fixed class: the item is always offered as a video item, and GetObjectMetadata stores
        /// the same value as ObjectClass.
        /// </summary>
        public string UPnPMediaClass
        {
            get { return "object.item.videoItem"; }
        }

        public string DisplayName
        {
            get { return m_name; }
        }

        /// <summary>
        /// This is DateTime.MinValue for a slideshow without a modification time, and the
        /// construction time for a timeline-based item.
        /// </summary>
        public DateTime ModificationTime { get { return m_modificationDate; } }

        /// <summary>
        /// Returns the timeline for the resource at index, creating the array and the timeline on
        /// first request. The provider renders the slideshow at the entry's width, height and frame
        /// rate, and SetEncodingPropertiesToTimeline then writes those values into the video
        /// group's output format. index must lie in 0..ResourceCount-1, or the array access throws.
        /// </summary>
        private INeTimeline GetTimeline(int index)
        {
            if (m_timelines == null)
            {
                m_timelines = new INeTimeline[m_encodingProperties.Count()];
            }

            if (m_timelines[index] == null)
            {
                // Imports must be satisfied before timelineProvider is read; this runs only when a
                // slot is still empty.
                CompositionHelper.Default.SatisfyImports(this);
                m_timelines[index] = timelineProvider.CreateTimelineForSlideshowEntity(m_slideshow, m_encodingProperties[index].Width, m_encodingProperties[index].Height,
                                                                                       m_encodingProperties[index].Framerate);
                SetEncodingPropertiesToTimeline(m_encodingProperties[index], m_timelines[index]);
            }
            return m_timelines[index];
        }

        /// <summary>
        /// Builds and caches the validated real-time profile for the resource at index. It finds
        /// the first visual and first audio group of the timeline and creates a profile named for
        /// the stream type. It sets size, rates and audio from the groups and the entry, then has
        /// the registry turn the result into a valid profile for that timeline. Any exception is
        /// traced and leaves the slot null, so the next call tries again.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private INMTranscoderProfileRealTime GetTranscoderProfile(int index)
        {
            if (m_profiles == null)
            {
                m_profiles = new INMTranscoderProfileRealTime[m_encodingProperties.Count()];
            }

            if (m_profiles[index] == null)
            {
                try
                {
                    var timeline = GetTimeline(index);

                    if (timeline != null)
                    {
                        INeTimelineGroup videoGroup = null;
                        INeTimelineGroup audioGroup = null;

                        // The loop stops early once both groups are found; only the first group of
                        // each type is used.
                        for (int i = 0; i < timeline.GroupsCount && (videoGroup == null || audioGroup == null); i++)
                        {
                            INeTimelineGroup group = timeline.GetGroup(i);

                            if (group != null && videoGroup == null && group.Type == TLGroupType.TL_GROUP_TYPE_VISUAL)
                                videoGroup = group;
                            if (group != null && audioGroup == null && group.Type == TLGroupType.TL_GROUP_TYPE_AUDIO)
                                audioGroup = group;
                        }

                        // A timeline without both groups is not transcoded; the exception lands in
                        // the catch below and the result stays null.
                        if (videoGroup == null)
                            throw new ArgumentException("videoGroup");

                        if (audioGroup == null)
                            throw new ArgumentException("audioGroup");

                        INMTranscoderProfileFactory profileFact = new NMTranscoderProfileFactoryClass();

                        // create and set profile
                        INMTranscoderProfileRealTime profile = profileFact.CreateProfile("NMT.ProfileType.Realtime..{1A6FA1EE-3183-46fd-B97C-0306DF361BE1}",
                                                                                         "") as INMTranscoderProfileRealTime;
                        // The profile name picks the container and codec family. The default name
                        // is reached only by MPEG2_PS, the one enum value not listed.
                        switch (m_encodingProperties[index].StreamType)
                        {
                            case UPnPSlideshowItem.EStreamType.AVCAAC_TTS:
                                profile.SetProfileName("NMT.ProfileName.AVCAAC_TTS.Realtime..{5735AFBF-CB2E-4492-9DA3-08B7E1640430}");
                                break;
                            case UPnPSlideshowItem.EStreamType.MPEG2_TTS:
                                profile.SetProfileName("NMT.ProfileName.MPEG2_TTS.Realtime..{B0233F65-91A0-4418-B060-75AC2FB56E3E}");
                                break;
                            case UPnPSlideshowItem.EStreamType.WMV:
                                profile.SetProfileName("NMT.ProfileName.WMV.Advanced.Realtime..{7193B317-F03F-4296-BEDB-BB76A286AE8A}");
                                break;
                            default:
                                profile.SetProfileName("NMT.ProfileName.MPEG2.Realtime..{B510545B-B192-490e-B6EE-0206AF2F880F}");
                                break;
                        }

                        // Non-AVC profiles use constant bitrate and get a TV format from the
                        // output height. A height of 480 or less gives "NTSC", 481 to 576 gives
                        // "PAL", and taller outputs such as 720 or 1080 give an empty string. AVC
                        // uses variable bitrate.
                        if (m_encodingProperties[index].StreamType != UPnPSlideshowItem.EStreamType.AVCAAC_TTS)
                        {
                            profile.SetTvFormat(videoGroup.OutputFormat.VideoFormat.Height <= 480 ? "NTSC" : videoGroup.OutputFormat.VideoFormat.Height <= 576 ? "PAL" : "");
                            profile.SetUseConstantBitrate(true);
                        }
                        else
                        {
                            profile.SetUseConstantBitrate(false);
                        }

                        // Resolution comes from the video group's output format, which
                        // SetEncodingPropertiesToTimeline set from the same entry. Frame rate and
                        // bitrate come from the entry directly.
                        profile.SetResolutionX(videoGroup.OutputFormat.VideoFormat.Width);
                        profile.SetResolutionY(videoGroup.OutputFormat.VideoFormat.Height);
                        profile.SetVideoFrameRate(m_encodingProperties[index].Framerate);
                        profile.SetQuality(1.0);
                        profile.SetVideoBitrate(m_encodingProperties[index].VideoBitrate);
                        // Audio keeps the timeline's sample rate but is set to two channels;
                        // GetObjectMetadata reports the same fixed channel count.
                        profile.SetAudioSamplerate(audioGroup.OutputFormat.AudioFormat.SamplesPerSecond);
                        profile.SetAudioChannels(2);

                        // WMV gets 384,000 bit/s of audio, and every other type gets 192,000.
                        if (m_encodingProperties[index].StreamType == UPnPSlideshowItem.EStreamType.WMV)
                        {
                            profile.SetAudioBitrate(384 * 1000);
                        }
                        else
                        {
                            profile.SetAudioBitrate(192 * 1000);
                        }

                        profile.SetKeepAspectRatio(true);
                        profile.SetVideoDeinterlace(true);

                        var prExtVideo = profile.GetProfileExtension("NMT.ProfileExtension.Video..{669F309A-FECA-43ec-AC09-F48FCADDA367}") as INMTranscoderProfileExtensionVideo;

                        // The video extension is optional; when it is present, frame-rate
                        // conversion is turned off and deinterlacing is forced.
                        if (prExtVideo != null)
                        {
                            prExtVideo.SetFramerateConvertorMethod("FramerateConversion.None");
                            prExtVideo.SetDeinterlaceFlag("Always");
                        }

                        // Only MPEG2_TTS profiles configure the transport-stream muxer. TTS mode
                        // is turned off for one device type and on for all others.
                        if (m_encodingProperties[index].StreamType == UPnPSlideshowItem.EStreamType.MPEG2_TTS)
                        {
                            var tsMux = profile.GetProfileExtension("NMT.ProfileExtension.TsMuxer..{0E21141C-1DD1-4A24-BF65-EC5293FCA441}") as INMTranscoderProfileExtensionTsMuxer;
                            if (tsMux != null)
                            {
                                if (CommonSettings.Instance.DLNACurrentDeviceType == DLNADeviceType.PrivateXBox)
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
                        // The registry checks the draft profile against the prepared timeline, and
                        // only the profile it returns is cached. The draft, factory, info and
                        // registry wrappers are then released.
                        var registry = new NMRTTTranscoderRegistryClass();

                        var info = registry.PrepareTimelineObject(timeline, "Effect\\Effects", profile);
                        m_profiles[index] = registry.CreateValidProfileFromProfile(info, profile) as INMTranscoderProfileRealTime;

                        if (Marshal.IsComObject(info)) Marshal.ReleaseComObject(info);
                        if (Marshal.IsComObject(registry)) Marshal.ReleaseComObject(registry);
                        if (Marshal.IsComObject(profile)) Marshal.ReleaseComObject(profile);
                        if (Marshal.IsComObject(profileFact)) Marshal.ReleaseComObject(profileFact);
                    }
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }

            return m_profiles[index];
        }

        /// <summary>
        /// Returns a thumbnail resized to width by height, or null. The slideshow's reference URI
        /// is fetched once through the library adapter and mapped to an object id. That id is used
        /// to query the global thumbnail provider, which waits for metadata updates and extracts a
        /// thumbnail if none exists. Exceptions are traced and give null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public IStream OpenThumbnailAsStream(int width, int height, ThumbnailSize size)
        {
            if (m_referenceThumbnailUri == null)
            {
                // Runs through the library adapter at normal dispatcher priority; a result that is
                // not a Uri is stored as null.
                m_libraryAdapter.Invoke(tr => m_referenceThumbnailUri = tr.GetReferenceUriById(m_slideshow.Id) as Uri, DispatcherPriority.Normal);
            }

            if (m_referenceThumbnailUri != null)
            {
                try
                {
                    IMediaPath mediaPath = new MediaPath(m_referenceThumbnailUri, false);
                    IThumbnailQuery query = new ThumbnailQuery(Ellemex.MediaLibrary.SmmComponents.PathMapper.GetObjectId(mediaPath), fileModificationTime, size, GmdsUpdate.Wait, ThumbnailExtraction.IfMissing);
                    System.IO.Stream thumbnailStream = Ellemex.MediaLibrary.MediaLibraries.LocalLibrary.GlobalThumbnailProvider.GetThumbnailStream(query);
                    if (thumbnailStream != null)
                    {
                        return DLNAStreamHelper.ResizePhoto(new StreamAdapter(thumbnailStream), width, height);
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Every index argument in this class must lie below this count.
        /// </summary>
        public int ResourceCount { get { return m_encodingProperties.Count(); } }

        /// <summary>
        /// Starts a new real-time transcode of the resource at index on every call and returns it
        /// as an IStream. It returns null when no timeline or profile is available. The starter
        /// doubles as the stream-wrapper factory when it implements that interface; otherwise a
        /// separate factory is created. The intermediate wrappers are released once the stream
        /// exists; the returned stream is not released here and belongs to the caller.
        /// </summary>
        public IStream GetTimelineStream(int index)
        {
            IStream stream = null;

            var timeline = GetTimeline(index);
            if (timeline != null)
            {
                var profile = GetTranscoderProfile(index);
                if (profile != null)
                {
                    var registry = new NMRTTTranscoderRegistryClass();
                    var info = registry.PrepareTimelineObject(timeline, "Effect\\Effects", profile);
                    var starter = registry.CreateTranscoderSessionStarterRealtime(info, profile);

                    ISequentialStream outStream;
                    INMRTTTranscoderSessionStats transStats;
                    INMRTTTranscoderSessionRealtime session;
                    starter.StartTranscoderRealtime(0, 1.0, out outStream, out transStats, out session);

                    var factory = (starter as INMRTTStreamWrapperFactory) ?? new NMRTTStreamWrapperFactoryClass();

                    stream = factory.CreateStreamFromTranscoderSession(outStream, transStats, session);

                    if (Marshal.IsComObject(outStream)) Marshal.ReleaseComObject(outStream);
                    if (Marshal.IsComObject(transStats)) Marshal.ReleaseComObject(transStats);
                    if (Marshal.IsComObject(session)) Marshal.ReleaseComObject(session);
                    if (Marshal.IsComObject(factory)) Marshal.ReleaseComObject(factory);
                    if (Marshal.IsComObject(starter)) Marshal.ReleaseComObject(starter);
                    if (Marshal.IsComObject(info)) Marshal.ReleaseComObject(info);
                    if (Marshal.IsComObject(registry)) Marshal.ReleaseComObject(registry);
                }
            }

            return stream;
        }

        /// <summary>
        /// Serves the resource at index for a request named fileName. flag is -1 unless an
        /// advertising dialog is queued, which sets it to 1. For HLS or mobile-player devices it
        /// answers index-file, segment and end-of-playlist requests from the shared segmenter. Any
        /// other request, and every request on other devices, gets a fresh transcode from
        /// GetTimelineStream. Exceptions are traced, and the stream built so far, usually null, is
        /// returned.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public IStream OpenResourceAsStream(int index, string fileName, out int flag)
        {
            // The whole method runs under the shared streaming lock, so requests to different
            // items cannot interleave their changes to the static playlist and segmenter state.
            lock (DLNAStreamHelper.StreamingLock)
            {
                System.Diagnostics.Trace.TraceInformation("Open resouce as stream index - {0} file name {1}", index, fileName);
                IStream stream = null;
                flag = -1;
                try
                {
                    // Only a change of name counts as a new stream, so repeated segment fetches
                    // for one playlist are tracked once.
                    if (lastPlayed != fileName)
                    {
                        lastPlayed = fileName;
                        GAnalyticsHelper.TrackEvent("Streaming",
                            new string[]
                            {
                                "General",
                                "Streaming Overall",
                                "Streaming Slideshow"
                            });
                    }
                    // The HLS path is taken for an HLS device with a non-empty name, or for any
                    // mobile-player device regardless of the name.
                    if ((DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, false, false, true, true)
                        && !fileName.IsNullOrEmpty()) || DLNAStreamHelper.IsMobilePlayer(CommonSettings.Instance.DLNACurrentDeviceType))
                    {
                        bool isNewPlaylist = false;
                        // isNewPlaylist is true when an earlier index name exists and the new one
                        // does not contain it. This means a different playlist was requested, so
                        // segmenting restarts even for the same slideshow.
                        if(fileName.Contains("nmh.m3u8"))
                        {
                            if (!strNSPFileName.IsNullOrEmpty() && !fileName.Contains(strNSPFileName))
                                isNewPlaylist = true;
                            strNSPFileName = fileName;
                        }

                        // An end request always answers null. It stops the transcode only when the
                        // name, with "Endplaylist" replaced by "nmh", contains the recorded index
                        // name. For example, with "a_nmh.m3u8" recorded, "a_Endplaylist.m3u8"
                        // stops the transcode while "b_Endplaylist.m3u8" does not.
                        if (fileName.Contains("Endplaylist"))
                        {
                            if (fileName.Replace("Endplaylist", "nmh").Contains(strNSPFileName))
                            {
                                DLNAStreamHelper.StopHLSTranscode();
                                return null;
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else if (fileName.Contains(".m3u8") || fileName.Contains("segmentFile"))
                        {
                            string path = string.Empty;
                            int status = -1;
                            // Names containing ".m3u8" get the index file; names with only
                            // "segmentFile" get a segment.
                            if (fileName.Contains(".m3u8"))
                            {
                                // Segmenting restarts when no segmenter exists, no slideshow is
                                // recorded, a different slideshow name is recorded, or a new
                                // playlist was requested.
                                if ((DLNAStreamHelper.StreamSegment == null || strNMHSlideShow.IsNullOrEmpty() || string.Compare(strNMHSlideShow, m_name, StringComparison.CurrentCultureIgnoreCase) != 0) || isNewPlaylist)
                                {
                                    LicenseLimitationId[] ids = { LicenseLimitationId.HideAdvertisingBanner, LicenseLimitationId.MediaSharingProtocolSendOut };
                                    bool isLimited = false;
                                    try
                                    {
                                        // The two limitation ids are combined with OR, and the
                                        // negated result marks the user as limited.
                                        isLimited = !LicenseHelper.GetMultipleLimitations(ids, MultipleLimitationCombination_Flag.MULTIPLE_LIMITATION_OR, GetLimitation_Flag.GET_LIMITATION_DLNA);
                                        if (isLimited)
                                        {
                                            // The dialog runs on a worker thread and is skipped
                                            // while the shared flag says one is already showing.
                                            // This request returns null at once with flag set to
                                            // 1.
                                            SimpleTaskThreadPool.QueueUserWorkItem(() =>
                                            {
                                                if (!UPnPFileItem.IsAdvertisingDialogShowing)
                                                {
                                                    UPnPFileItem.IsAdvertisingDialogShowing = true;
                                                    using (var asw = AdvertisingSessionWrapper.Create())
                                                    {
                                                        asw.PrepareOnRetry().Monitor(() => isLimited = !LicenseHelper.GetMultipleLimitations(ids, MultipleLimitationCombination_Flag.MULTIPLE_LIMITATION_OR, GetLimitation_Flag.GET_LIMITATION_DLNA_WITHOUT_LOGOUT));
                                                        UPnPFileItem.IsAdvertisingDialogShowing = false;
                                                    }
                                                }
                                            });
                                            flag = 1;
                                            return null;
                                        }
                                    }
                                    catch (TimeoutException tex)
                                    {
                                        System.Diagnostics.Trace.TraceWarning("Timeout in AdvertisingSessionWrapper: {0}", tex.ToString());
                                    }
                                    if (isLimited)
                                        return null;

                                    // Any running HLS transcode is stopped before the temp folder
                                    // is reset for the new one.
                                    DLNAStreamHelper.StopHLSTranscode();
                                    var guid = Guid.NewGuid().ToString();
                                    var timeline = GetTimeline(index);
                                    long duration = 0;
                                    if (timeline != null)
                                    {
                                        // Integer division drops the fraction, so 95.7 seconds'
                                        // worth of ticks gives 95.
                                        duration = timeline.Duration / TimeSpan.TicksPerSecond;
                                    }

                                    // The temp folder is reset under a fresh GUID for the
                                    // duration. On failure the helper's error flag is set and null
                                    // is returned. On success a new transcode stream feeds the
                                    // segmenter, and the slideshow name is recorded so later index
                                    // requests reuse it.
                                    if (DLNAStreamHelper.ResetStreamingTempFolder(guid, TimeSpan.FromSeconds(duration)))
                                    {
                                        DLNAStreamHelper.StartCreateSegment(GetTimelineStream(index), TimeSpan.FromSeconds(duration));                                        
                                        strNMHSlideShow = m_name;

                                    }
                                    else
                                    {
                                        DLNAStreamHelper.IsError = true;
                                        return null;
                                    }
                                }

                                // Polls for the index file up to ten times, 500 ms apart, so for
                                // about five seconds at most. Status -1 means not ready, and 6
                                // shows the disk-space message and returns null. Any other status
                                // uses the returned path. Ten failed polls give null.
                                int count = 0;
                                do
                                {
                                    if (DLNAStreamHelper.StreamSegment == null)
                                        return null;
                                    status = DLNAStreamHelper.StreamSegment.GetFullIndexFile(out path);

                                    if (status == -1)
                                        Thread.Sleep(500);
                                    else if (status == 6)
                                    {
                                        DLNAStreamHelper.ShowSegmentNotEnoughSpaceMessageBox();
                                        return null;
                                    }
                                    else
                                        break;
                                    count++;
                                } while (count < 10);

                                if (count == 10)
                                    return null;

                                // The index file is read into memory, so the stream does not
                                // depend on the file staying in place.
                                stream = DLNAStreamHelper.OpenFileAsMemoryStream(path);
                            }
                            else
                            {
                                // The segment name is confined to the streaming temp folder; a
                                // name that resolves outside it is refused with null.
                                string segmentPath = GetPathInsideFolder(DLNAStreamHelper.StreamingTempFolder, fileName);
                                if (segmentPath == null)
                                    return null;

                                int count = 0;
                                do
                                {
                                    if (DLNAStreamHelper.StreamSegment == null)
                                        return null;

                                    // Waits for the segment with the same limit of ten half-second
                                    // polls. A segmenter status of 6 aborts with the disk-space
                                    // message on any pass, and it is checked before the segment
                                    // status.
                                    status = DLNAStreamHelper.StreamSegment.CheckSegmentFile(fileName);
                          
                                    if(DLNAStreamHelper.StreamSegment.GetSegmenterStatus() == 6)
                                    {
                                        DLNAStreamHelper.ShowSegmentNotEnoughSpaceMessageBox();
                                        return null;
                                    }

                                    if (status == -1)
                                    {
                                        Thread.Sleep(500);
                                        count++;
                                    }
                                    else
                                        break;
                                } while (count < 10);

                                if (count == 10)
                                    return null;

                                stream = DLNAStreamHelper.OpenOriginalAsStream(segmentPath);
                            }                         
                        }
                        else
                        {
                            // A request on the HLS path that is neither a playlist nor a segment
                            // still gets a direct transcode.
                            stream = GetTimelineStream(index);
                        }
                        return stream;
                    }

                    // Non-HLS devices always receive a direct transcode of the resource.
                    stream = GetTimelineStream(index);
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
                return stream;
            }
        }

        /// <summary>
        /// Returns the combined path only when it resolves inside folder, otherwise null.
        /// Path.GetFullPath collapses ".." parts. The trailing separator on the base path keeps a
        /// sibling such as "Temp2" from passing as inside "Temp". The returned path is the
        /// unnormalised combination.
        /// </summary>
        private static string GetPathInsideFolder(string folder, string fileName)
        {
            // For example, folder "C:\Temp" and name "..\x.ts" give the full path "C:\x.ts". That
            // path does not start with "C:\Temp\", so the result is null.
            var path = folder + Path.DirectorySeparatorChar + fileName;
            var basePath = Path.GetFullPath(folder + Path.DirectorySeparatorChar);
            var fullPath = Path.GetFullPath(path);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                return null;
            return path;
        }

        /// <summary>
        /// Builds and caches DLNA metadata for the resource at index from the validated profile and
        /// the timeline. Size is estimated from runtime and bitrates with an overhead factor plus
        /// 128 KiB, and the total bitrate is derived back from that size. A missing timeline or
        /// profile returns null without caching. Other exceptions are traced, and the slot is left
        /// null.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "channels")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public IObjectMetadata GetObjectMetadata(int index)
        {
            if (m_metadatas == null)
            {
                m_metadatas = new IObjectMetadata[m_encodingProperties.Count()];
            }

            if (m_metadatas[index] == null)
            {
                try
                {
                    var timeline = GetTimeline(index);
                    if (timeline == null)
                        return null;

                    var profile = GetTranscoderProfile(index);
                    if (profile == null)
                        return null;

                    int width = profile.GetResolutionX();
                    int height = profile.GetResolutionY();
                    // Every branch of the switch below overwrites this default.
                    double aspectRatio = 16.0 / 9.0;
                    double framerate = profile.GetVideoFrameRate();
                    int audioSampleRate = profile.GetAudioSamplerate();
                    int channels = profile.GetAudioChannels();
                    int videorate = profile.GetVideoBitrate();
                    int audiorate = profile.GetAudioBitrate();
                    long size = 1000000;
                    // Runtime in seconds with the fraction kept, unlike the whole seconds used for
                    // segmenting.
                    double dRuntime = timeline.Duration / (double)TimeSpan.TicksPerSecond;
                    // Example for AVC at 3,000,000 video and 192,000 audio bit/s over 60 s: 60 ×
                    // 1.1 × 3,192,000 / 8 + 131,072 = 26,465,072 bytes. MPEG2_PS uses 1.02 instead
                    // of 1.1.
                    switch (m_encodingProperties[index].StreamType)
                    {
                        case EStreamType.MPEG2_PS:
                            size = (long)(dRuntime * 1.02 * (videorate + audiorate) / 8 + 128 * 1024);
                            aspectRatio = 4.0 / 3.0;
                            break;
                        case EStreamType.MPEG2_TTS:
                            size = (long)(dRuntime * 1.1 * (videorate + audiorate) / 8 + 128 * 1024);//maybe the ratio is too big, but other ratio may leave out the subtitle part of TS data
                            aspectRatio = 16.0 / 9.0;
                            break;
                        case EStreamType.AVCAAC_TTS:
                            size = (long)(dRuntime * 1.1 * (videorate + audiorate) / 8 + 128 * 1024);//maybe the ratio is too big, but other ratio may leave out the subtitle part of TS data
                            aspectRatio = 4.0 / 3.0;
                            break;
                        case EStreamType.WMV:
                        default:
                            size = (long)(dRuntime * 1.1 * (videorate + audiorate) / 8 + 128 * 1024);
                            aspectRatio = 16.0 / 9.0;
                            break;
                    }
                    // For the example above, this gives 26,465,072 × 8 / 60 ≈ 3,528,676 bit/s.
                    // Because of the overhead factor and the fixed 128 KiB, it is always above the
                    // sum of the stream bitrates for a positive runtime.
                    int totalBitrate = (int)(size * 8 / dRuntime);
                    m_metadatas[index] = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataStore.CreateEmptyObjectMetadata();
                    m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.ObjectClass), UPnPMediaClass);
                    m_metadatas[index].GeneralMetadata.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.Duration), dRuntime);
                    m_metadatas[index].GeneralMetadata.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.Bitrate), totalBitrate);
                    m_metadatas[index].GeneralMetadata.SetInt64(PropertyKeyFactory.Create(PredefinedPropertyKey.Size), size);
                    // Author and title both carry the display name, while album and genre carry
                    // the application title.
                    m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Author), DisplayName);
                    m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Title), DisplayName);
                    m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Album), Olymp.Sdk.Resources.Strings.IDS_APP_TITLE);
                    m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Genre), Olymp.Sdk.Resources.Strings.IDS_APP_TITLE);
                    m_metadatas[index].GeneralMetadata.SetTimestamp(PropertyKeyFactory.Create(PredefinedPropertyKey.CreationDateTime), m_creationDate, true);
                    m_metadatas[index].GeneralMetadata.SetTimestamp(PropertyKeyFactory.Create(PredefinedPropertyKey.ModificationDateTime), this.ModificationTime, true);

                    // The video stream reports the profile's resolution and rates, and is marked
                    // as not interlaced, matching the deinterlacing set on the profile.
                    IPropertyContainer videoStream = new PropertyContainer();
                    videoStream.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.StreamType), "VIDEO");
                    videoStream.SetDimension(PropertyKeyFactory.Create(PredefinedPropertyKey.Resolution), new Dimension { Width = width, Height = height });
                    videoStream.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.AspectRatio), aspectRatio);
                    videoStream.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.Bitrate), videorate);
                    videoStream.SetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.FrameRate), framerate);
                    videoStream.SetBoolean(PropertyKeyFactory.Create(PredefinedPropertyKey.Interlaced), false);

                    IPropertyContainer audioStream = new PropertyContainer();
                    audioStream.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.StreamType), "AUDIO");
                    audioStream.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.Bitrate), audiorate);
                    audioStream.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.SampleRate), audioSampleRate);
                    // Audio is reported as 16-bit and two-channel, whatever the profile reports.
                    audioStream.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.SampleBitWidth), 16);
                    audioStream.SetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.AudioChannels), 2);

                    // Format, MIME type and codec names follow the stream type. AVC resources
                    // carry the same "MPEG2_TTS" format label as MPEG-2 ones. Their MIME type is
                    // an HLS playlist type for HLS devices, a video playlist type for mobile
                    // players, and the DLNA timestamped transport-stream type otherwise.
                    switch (m_encodingProperties[index].StreamType)
                    {
                        case EStreamType.AVCAAC_TTS:
                            m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Format), "MPEG2_TTS");
                            if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, false, false, true, true))
                            {
                                m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "application/vnd.apple.mpegURL");
                            }
                            else if (DLNAStreamHelper.IsMobilePlayer(CommonSettings.Instance.DLNACurrentDeviceType))
                            {
                                m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "video/vnd.apple.mpegURL");
                            }
                            else
                            {
                                m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "video/vnd.dlna.mpeg-tts");
                            }
                            videoStream.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Codec), "MPEG4_H264");
                            audioStream.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Codec), "AAC");
                            break;
                        case EStreamType.MPEG2_TTS:
                            m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Format), "MPEG2_TTS");
                            m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "video/vnd.dlna.mpeg-tts");
                            videoStream.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Codec), "MPEG2");
                            audioStream.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Codec), "MPEG1_L2");
                            break;
                        case EStreamType.WMV:
                            m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Format), "ASF");
                            m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "video/x-ms-wmv");
                            videoStream.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Codec), "WMV");
                            audioStream.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Codec), "WMA");
                            break;
                        default:
                            m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Format), "MPEG2_PS");
                            m_metadatas[index].GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), "video/mpeg");
                            videoStream.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Codec), "MPEG2");
                            audioStream.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Codec), "MPEG1_L2");
                            break;
                    }

                    // Video is appended before audio.
                    m_metadatas[index].AppendStream(videoStream);
                    m_metadatas[index].AppendStream(audioStream);
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }

            }

            return m_metadatas[index];
        }

        /// <summary>
        /// Writes the entry's width, height, frame duration and aspect ratio into the first visual
        /// group's output format; a timeline with no visual group is left unchanged. Frame duration
        /// is in ticks per frame, so 10,000,000 / 29.97 gives 333,667 and 10,000,000 / 30 gives
        /// 333,333. Only 640x480 and 320x240 get 4:3; every other size gets 16:9.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private void SetEncodingPropertiesToTimeline(EncodingProperties encProp, INeTimeline timeline)
        {
            INeTimelineGroup videoGroup = null;

            for (int i = 0; i < timeline.GroupsCount && videoGroup == null; i++)
            {
                INeTimelineGroup group = timeline.GetGroup(i);

                if (group != null && group.Type == TLGroupType.TL_GROUP_TYPE_VISUAL)
                {
                    videoGroup = group;
                    break;
                }
            }

            if (videoGroup != null)
            {
                // The format is read, changed and assigned back at the end; the assignment makes
                // the changes apply whether or not the property hands out a copy.
                TLOutputFormat outFormat = videoGroup.OutputFormat;

                outFormat.VideoFormat.Width = encProp.Width;
                outFormat.VideoFormat.Height = encProp.Height;
                outFormat.VideoFormat.FrameDuration = (long)(TimeSpan.TicksPerSecond / encProp.Framerate);

                if ((encProp.Width == 640 && encProp.Height == 480) || (encProp.Width == 320 && encProp.Height == 240))
                    outFormat.VideoFormat.AspectRatio = TLAspectRatio.TLAR_4_3;
                else
                    outFormat.VideoFormat.AspectRatio = TLAspectRatio.TLAR_16_9;

                videoGroup.OutputFormat = outFormat;
            }
        }

        #endregion

        #region IUPnPMedia
        /// <summary>
        /// Returns true for every index.
        /// </summary>
        public bool GetIsTranscoded(int index)
        {
            return true;
        }
        /// <summary>
        /// Returns true for every index, whatever the device.
        /// </summary>
        public bool GetIsHLS(int index)
        {
            return true;
        }
        #endregion

        enum EStreamType
        {
            MPEG2_PS,
            MPEG2_TTS,
            AVCAAC_TTS,
            WMV
        };

        /// <summary>
        /// Per-resource target: pixel size, frames per second, video bitrate in bits per second,
        /// and stream type.
        /// </summary>
        private class EncodingProperties
        {
            public int Width;
            public int Height;
            public double Framerate;
            public int VideoBitrate;
            public EStreamType StreamType;
        }

        #region IDispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When disposing, releases the runtime wrappers of every cached timeline and profile. The
        /// arrays keep their references, and the cached metadata and thumbnail URI are left alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_timelines != null)
                {
                    foreach (var timeline in m_timelines)
                    {
                        if (timeline != null)
                            if (Marshal.IsComObject(timeline)) Marshal.ReleaseComObject(timeline);
                    }
                }
                if (m_profiles != null)
                {
                    foreach (var profile in m_profiles)
                    {
                        if (profile != null)
                            if (Marshal.IsComObject(profile)) Marshal.ReleaseComObject(profile);
                    }
                }

            }
        }

        #endregion
    }
}
