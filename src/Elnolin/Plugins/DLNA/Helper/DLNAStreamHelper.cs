/*
 * Runs one HLS streaming session at a time for a local media file, and supplies other streams:
 * JPEG photos resized or rotated in memory, and poster images read from a cache on disk. A session
 * needs ResetStreamingTempFolder first, to make <temp>\Streaming\<fileName> and check free space.
 * StartHLSTranscode then opens a transcoded stream and starts the shared CStreamSegment writing
 * into that folder. OpenTranscodeHLSStream polls that segmenter for the index or a segment, and
 * StopHLSTranscode ends the session. All state is static and process-wide, including a single
 * cached metadata entry, and IsError keeps error boxes to one per session.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ImageProcessLib;
using NMMediaServerLib;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Library;
using Ellemex.MediaLibrary;
using Ellemex.MediaLibrary.SmmComponents;
using Elnolin.Plugins.DLNA.Data;
using Elnolin.Plugins.DLNA.Resources;
using Elnolin.Plugins.DLNA.ViewModels;
using Olymp.Sdk.Dialogs;
using Olymp.Sdk.Properties;
using Olymp.Sdk.ViewModels;

namespace Elnolin.Plugins.DLNA.Helper
{
    public static class DLNAStreamHelper
    {
        public enum VideoType
        {
            Video,
            Movies,
            TVShows
        }

        public enum TVShowType
        {
            None,
            TVShows,
            Season
        }

        /// <summary>
        /// 524288000 bytes is 500 MiB (500 × 1024 × 1024). IsEnoughSpace keeps this much free on
        /// the drive that holds Environment.SystemDirectory, on top of what the stream needs; other
        /// drives get no reserve.
        /// </summary>
        private const long systemPartitionWarningSpace = 524288000L;

        /// <summary>
        /// Static, so every caller in the process that locks on ThumbnailLock shares this one
        /// object; StreamingLock below works the same way.
        /// </summary>
        private static object thumbnailLock = new object();
        public static object ThumbnailLock { get { return thumbnailLock; } }

        private static object streamingLock = new object();
        public static object StreamingLock { get { return streamingLock; } }

        /// <summary>
        /// Latch for error boxes: ShowErrorMessageBox and ShowSegmentNotEnoughSpaceMessageBox do
        /// nothing while it is true, and both set it, as IsEnoughSpace does on failure.
        /// StartHLSTranscode sets it back to false before each new session.
        /// </summary>
        private static bool isError = false;
        public static bool IsError
        {
            get { return isError; }
            set
            {
                if (isError != value) isError = value;
            }
        }

        /// <summary>
        /// The one segmenter for the process. StartCreateSegment makes it on first use and reuses
        /// it after that; StopHLSTranscode stops, disposes and nulls it, and OpenTranscodeHLSStream
        /// gives up with null whenever it finds it null.
        /// </summary>
        private static CStreamSegment streamSegment = null;
        public static CStreamSegment StreamSegment
        {
            get { return streamSegment; }
            set { if (streamSegment != value) streamSegment = value; }
        }

        /// <summary>
        /// Full path of the current session folder, &lt;temp&gt;\Streaming\&lt;fileName&gt;, set by
        /// ResetStreamingTempFolder. While it is empty StartCreateSegment does nothing, and segment
        /// names in OpenTranscodeHLSStream are resolved against it.
        /// </summary>
        private static string streamingTempFolder = string.Empty;
        public static string StreamingTempFolder
        {
            get { return streamingTempFolder; }
            set
            {
                if (streamingTempFolder != value)
                {
                    streamingTempFolder = value;
                }
            }
        }

        /// <summary>
        /// Set true by StartHLSTranscode only once the segmenter has started, and false again by
        /// StopHLSTranscode.
        /// </summary>
        private static bool isHLSTranscoding = false;
        public static bool IsHLSTranscoding
        {
            get { return isHLSTranscoding; }
            set
            {
                if (isHLSTranscoding != value) isHLSTranscoding = value;
            }
        }

        private static TranscodeType dlnaTranscodeType = default(TranscodeType);
        public static TranscodeType DLNATranscodeType
        {
            get { return dlnaTranscodeType; }
            set { if (dlnaTranscodeType != value) dlnaTranscodeType = value; }
        }

        private static TranscodeResolution dlnaTranscodeResolution = default(TranscodeResolution);
        public static TranscodeResolution DLNATranscodeResolution
        {
            get { return dlnaTranscodeResolution; }
            set { if (dlnaTranscodeResolution != value) dlnaTranscodeResolution = value; }
        }

        private static bool isDLNATranscoding = false;
        public static bool IsDLNATranscoding
        {
            get { return isDLNATranscoding; }
            set { if (isDLNATranscoding != value) { isDLNATranscoding = value; } }
        }


        public static bool IsPlaybackStopped { get; set; }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
        public static bool IsUPnPShutdown { get; set; }

        private static int autoDetectPlayingTimes = 1;
        public static int AutoDetectPlayingTimes
        {
            get
            {
                return autoDetectPlayingTimes;
            }
            set { if (autoDetectPlayingTimes != value) { autoDetectPlayingTimes = value; } }
        }

        private static bool isForceGetMetadata = false;
        public static bool IsForceGetMetadata
        {
            get { return isForceGetMetadata; }
            set { if (isForceGetMetadata != value) { isForceGetMetadata = value; } }
        }

        private static bool isAutoDetectPlayingAgain = false;
        public static bool IsAutoDetectPlayingAgain
        {
            get { return isAutoDetectPlayingAgain; }
            set { if (isAutoDetectPlayingAgain != value) { isAutoDetectPlayingAgain = value; } }
        }

        /// <summary>
        /// Single-entry cache for GetObjectMetadata: the URI last asked for and its metadata,
        /// matched by LocalPath.
        /// </summary>
        private static Uri DLNAfileUri;
        private static IObjectMetadata DLNAoriginalMetadata = null;

        private static string streamFilePath = string.Empty;
        public static string StreamFilePath
        {
            get { return streamFilePath; }
            set { if (streamFilePath != value) { streamFilePath = value; } }
        }

        /// <summary>
        /// Returns true for any URI, null included; fileUri is never read.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "fileUri")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static bool HasThumbnail(Uri fileUri)
        {
            return true;
        }

        /// <summary>
        /// Points the shared segmenter at the session folder and the stream, then starts it. It
        /// returns silently when StreamingTempFolder is empty or no longer exists, so
        /// ResetStreamingTempFolder has to succeed first. The cast to UInt32 drops the fraction of
        /// the duration, so 95.8 seconds becomes 95.
        /// </summary>
        public static void StartCreateSegment(IStream streaming, TimeSpan duration)
        {
            if (streamingTempFolder.IsNullOrEmpty())
                return;

            if (!System.IO.Directory.Exists(streamingTempFolder)) return;

            // Only StopHLSTranscode drops the instance, so a second start without a stop runs the
            // setters below again on the same segmenter.
            if (StreamSegment == null)
                StreamSegment = new CStreamSegment();

            StreamSegment.SetFilePath(streamingTempFolder);
            StreamSegment.SetDuration((UInt32)duration.TotalSeconds);
            StreamSegment.SetStream(streaming);

            StreamSegment.Start();
        }

        public static bool IsIOSReceiver(DLNADeviceType deviceType)
        {
            if (deviceType == DLNADeviceType.Mobile_iOS)
                return true;
            return false;
        }

        public static bool IsIOSPlayer(DLNADeviceType deviceType)
        {
            if (deviceType == DLNADeviceType.iOSPlayer)
                return true;
            return false;
        }

        public static bool IsAndroidReceiver(DLNADeviceType deviceType)
        {
            if (deviceType == DLNADeviceType.Mobile_Android)
                return true;
            return false;
        }

        /// <summary>
        /// IsMobileReceiver covers the two Mobile_ device types and IsMobilePlayer the two player
        /// types; IsMobileDevice below accepts all four.
        /// </summary>
        public static bool IsMobileReceiver(DLNADeviceType deviceType)
        {
            if (deviceType == DLNADeviceType.Mobile_iOS ||
                deviceType == DLNADeviceType.Mobile_Android)
                return true;
            return false;
        }

        public static bool IsMobilePlayer(DLNADeviceType deviceType)
        {
            if (deviceType == DLNADeviceType.iOSPlayer ||
                deviceType == DLNADeviceType.AndroidPlayer)
                return true;
            return false;
        }

        public static bool IsMobileDevice(DLNADeviceType deviceType)
        {
            if (deviceType == DLNADeviceType.Mobile_iOS ||
                deviceType == DLNADeviceType.Mobile_Android ||
                deviceType == DLNADeviceType.iOSPlayer ||
                deviceType == DLNADeviceType.AndroidPlayer)
                return true;
            return false;
        }

        /// <summary>
        /// HLS is chosen only when the global IsHLS setting is on and the device is a mobile
        /// receiver, so player device types always get false. An iOS receiver qualifies with
        /// transcoded video or transcoded audio, an Android receiver only with transcoded video.
        /// Example: with isAudio and isAudioTranscode true and both video flags false, Mobile_iOS
        /// gives true and Mobile_Android gives false.
        /// </summary>
        public static bool IsHLS(DLNADeviceType deviceType, bool isAudio, bool isAudioTranscode, bool isVideo, bool isVideoTranscode)
        {
            bool isHLS = false;

            if (Olymp.Sdk.Properties.CommonSettings.Instance.IsHLS && IsMobileReceiver(deviceType))
            {
                if (IsIOSReceiver(deviceType))
                {
                    if ((isVideo && isVideoTranscode) ||
                        (isAudio && isAudioTranscode))
                    {
                        isHLS = true;
                    }
                }
                else
                {
                    if (isVideo && isVideoTranscode)
                    {
                        isHLS = true;
                    }
                }
            }
            return isHLS;
        }

        /// <summary>
        /// Only the iOSPlayer device type can get true. Any other device, null metadata, an empty
        /// MIME type, or a media kind other than Picture, Movie or Music gives false. The decision
        /// is a substring test on the MIME type string.
        /// </summary>
        public static bool IsNeedTranscode(DLNADeviceType deviceType, IObjectMetadata metadata, Ellemex.Framework.SmmContracts.MediaLibrary.MediaKind mediaKindType)
        {
            bool needTranscode = false;

            if (metadata == null)
                return false;

            string strMime = metadata.GeneralMetadata.GetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Property_MimeType));

            switch (mediaKindType)
            {
                case Ellemex.Framework.SmmContracts.MediaLibrary.MediaKind.Picture:
                    // Pictures pass through when the MIME type contains jpeg, jpg or png:
                    // "image/png" gives false, "image/gif" gives true.
                    if (!strMime.IsNullOrEmpty() && deviceType == DLNADeviceType.iOSPlayer)
                    {
                        if (!strMime.Contains("jpeg") && !strMime.Contains("jpg") && !strMime.Contains("png"))
                            needTranscode = true;
                        else
                        {
                            needTranscode = false;
                        }
                    }
                    break;
                case Ellemex.Framework.SmmContracts.MediaLibrary.MediaKind.Movie:
                    if (!strMime.IsNullOrEmpty() && deviceType == DLNADeviceType.iOSPlayer)
                    {
                        // "video/mp4" and "video/quicktime" give false; "video/avi" contains none
                        // of the three and gives true.
                        if (!strMime.Contains("mp4") && !strMime.Contains("mov") && !strMime.Contains("quicktime"))
                            needTranscode = true;
                        else
                        {
                            needTranscode = false;
                        }
                    }
                    break;
                case Ellemex.Framework.SmmContracts.MediaLibrary.MediaKind.Music:
                    if (!strMime.IsNullOrEmpty() && deviceType == DLNADeviceType.iOSPlayer)
                    {
                        // Music passes through only when the MIME type contains "mp3", so
                        // "audio/x-mp3" gives false and "audio/wav" gives true.
                        if (!strMime.Contains("mp3"))
                            needTranscode = true;
                        else
                        {
                            needTranscode = false;
                        }
                    }
                    break;
                default:
                    break;
            }
            return needTranscode;
        }

        /// <summary>
        /// Opens a transcoded stream for one file and starts the segmenter on it;
        /// ResetStreamingTempFolder must already have prepared StreamingTempFolder. An unreadable
        /// URI, missing metadata or a stream that fails to open ends the call early, and
        /// IsHLSTranscoding then stays as it was. The duration argument sets the segment total
        /// unless an audio file's stream metadata calls for a fresh Duration read.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static void StartHLSTranscode(Uri sourceUri, TranscodeResolution transcodeResolution, bool isVideo, TimeSpan duration, int index, double rotation)
        {
            TimeSpan timeSpan = duration;
            Trace.TraceInformation("StartHLSTranscode1");
            if (sourceUri == null)
            {
                Trace.TraceInformation("StartHLSTranscode2");
                return;
            }
            MediaPath mediapath = null;
            try
            {
                // A URI that MediaPath rejects is traced and ends the call before isError is
                // touched, so a latch left from an earlier session stays set.
                mediapath = new MediaPath(sourceUri, false);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                Trace.TraceInformation("StartHLSTranscode3");
                return;
            }

            // Clears the latch from an earlier session so this one can show its own error box.
            isError = false;

            IObjectMetadata metadata =
                GlobalMetadataProvider.GetMetadata(mediapath, GetMetadataPropertiesToExtract(), System.IO.File.GetLastWriteTimeUtc(sourceUri.LocalPath), GmdsUpdate.DoNotUpdate);
            if (metadata == null)
            {
                Trace.TraceInformation("StartHLSTranscode5");
                return;
            }

            if (IsMobileReceiver(CommonSettings.Instance.DLNACurrentDeviceType))
            {
                // For audio on a mobile receiver, when the first stream's AudioPreview and
                // AudioSource values are both nonzero and differ, Duration is read again and
                // replaces the duration argument. Values 1 and 2 lead to the re-read; 0 and 2, or
                // 3 and 3, keep the argument.
                if (!isVideo && metadata.HasStreamMetadata())
                {
                    IPropertyContainer streamData = metadata.GetStreamMetadata(0);
                    if (streamData != null && streamData.HasProperty(PropertyKeyFactory.Create(PredefinedPropertyKey.Property_AudioPreview))
                        && streamData.HasProperty(PropertyKeyFactory.Create(PredefinedPropertyKey.Property_AudioSource)))
                    {
                        Int32 previewWav = streamData.GetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.Property_AudioPreview));
                        Int32 sourceWav = streamData.GetInt32(PropertyKeyFactory.Create(PredefinedPropertyKey.Property_AudioSource));
                        if (previewWav != 0 && sourceWav != 0 &&
                            previewWav != sourceWav)
                        {
                            IPropertyKey[] properyToExtract = {
                                PropertyKeyFactory.Create(PredefinedPropertyKey.Property_Duration)};
                            IObjectMetadata objectMetadata =
                                GlobalMetadataProvider.GetMetadata(mediapath, properyToExtract, System.IO.File.GetLastWriteTimeUtc(sourceUri.LocalPath), GmdsUpdate.DoNotUpdate);

                            if (objectMetadata != null)
                            {
                                timeSpan = TimeSpan.FromSeconds(objectMetadata.GeneralMetadata.GetDouble(PropertyKeyFactory.Create(PredefinedPropertyKey.Property_Duration)));
                            }
                        }
                    }
                }

                // Mobile receivers get the application/ form of the HLS playlist MIME type for
                // video and audio alike; other devices get the video/ or audio/ form below. The
                // metadata object is changed before it goes to the stream openers.
                metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Property_MimeType), "application/vnd.apple.mpegURL");
            }
            else
            {
                if (isVideo)
                {
                    metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Property_MimeType), "video/vnd.apple.mpegURL");
                }
                else
                {
                    metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.Property_MimeType), "audio/vnd.apple.mpegURL");
                }
            }

            IStream streaming = null;
            if (isVideo)
            {
                // A nonzero rotation takes the timeline stream picked by index instead of the
                // transcoder, and transcodeResolution is then not used.
                if (rotation != 0)
                {
                    streaming = UPnPFileItem.GetTimelineStream(index, sourceUri);
                }
                else
                {
                    streaming = UPnPFileItem.OpenTranscodedVideoStream(DLNAVideoTranscodeStreamType.Unknown, transcodeResolution, sourceUri, metadata);
                }

            }
            else
            {
                // Audio is always opened as an MP3 transcode, whatever the source format.
                streaming = UPnPFileItem.OpenTranscodedMusicStream(DLNAAudioTranscodeStreamType.MP3, sourceUri, metadata);
            }

            if (streaming == null)
            {
                // No error box appears when a mobile receiver is used with the IsM3UPlaylist
                // setting on. In every other case the user sees the file-damaged message, at most
                // once per session because of IsError.
                if (!IsMobileReceiver(CommonSettings.Instance.DLNACurrentDeviceType) || !Olymp.Sdk.Properties.CommonSettings.Instance.IsM3UPlaylist)
                {
                    ShowErrorMessageBox();
                }
                return;
            }

            // IsHLSTranscoding turns true only after the segmenter has been started, and only
            // StopHLSTranscode turns it false.
            StartCreateSegment(streaming, timeSpan);
            IsHLSTranscoding = true;
            Trace.TraceInformation("StartHLSTranscode4");
        }

        /// <summary>
        /// A name containing ".m3u8" returns the full index as an in-memory copy; any other name is
        /// treated as a segment inside StreamingTempFolder and opened from disk. Each branch tries
        /// up to 10 times with 500 ms sleeps, so a caller may block about 5 seconds before getting
        /// null. Both branches return null as soon as StreamSegment is null, which is how
        /// StopHLSTranscode cuts off a waiting request.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public static IStream OpenTranscodeHLSStream(string fileName)
        {
            string filePath = string.Empty;
            int status = -1;

            if (!fileName.IsNullOrEmpty() && fileName.Contains(".m3u8"))
            {
                int timeout = 0;
                do
                {
                    // Read again on every pass, since StopHLSTranscode can clear it while this
                    // loop sleeps.
                    if (StreamSegment == null)
                    {
                        return null;
                    }

                    // -1 means the index is not ready and leads to another try. Status 6 is
                    // handled as lack of space and ends with the space message. Any other value
                    // opens filePath.
                    status = StreamSegment.GetFullIndexFile(out filePath);
                    if (status == -1)
                    {
                        Thread.Sleep(500);
                    }
                    else if (status == 6)
                    {
                        ShowSegmentNotEnoughSpaceMessageBox();
                        return null;
                    }
                    else
                    {
                        // The index is copied into memory and the file closed before returning, so
                        // later rewrites of it by the segmenter do not change the returned stream.
                        return OpenFileAsMemoryStream(filePath);
                    }
                    // Counts only -1 results, since the other two outcomes have already returned.
                    timeout++;
                } while (timeout < 10);
                Trace.TraceInformation("Open Transcode HLSStream failed, not get index file");
                return null;
            }
            else
            {
                int timeout = 0;

                // fileName is joined as given, so a name with ".." parts could resolve outside the
                // session folder; IsPathInFolder turns such names away before any file is opened.
                // Example: "..\other\x.ts" resolves to <temp>\Streaming\other\x.ts and is refused.
                string segmentFilePath = StreamingTempFolder + Path.DirectorySeparatorChar + fileName;
                if (!IsPathInFolder(StreamingTempFolder, segmentFilePath))
                {
                    Trace.TraceInformation("Open Transcode HLSStream failed, segment outside streaming folder");
                    return null;
                }

                do
                {
                    if (StreamSegment == null)
                    {
                        return null;
                    }

                    // The segmenter's own status is checked before the per-file result, so status
                    // 6 ends the request with the space message whatever CheckSegmentFile
                    // returned.
                    status = StreamSegment.CheckSegmentFile(fileName);

                    if (StreamSegment.GetSegmenterStatus() == 6)
                    {
                        ShowSegmentNotEnoughSpaceMessageBox();
                        return null;
                    }
                    else if (status == -1)
                    {
                        // Only -1 from CheckSegmentFile is retried; any other value goes on to
                        // open the file.
                        Thread.Sleep(500);
                        timeout++;
                    }
                    else
                    {
                        // Segments are opened from disk rather than copied into memory as the
                        // index is.
                        return OpenOriginalAsStream(segmentFilePath);
                    }
                } while (timeout < 10);

                Trace.TraceInformation("Open Transcode HLSStream failed,timeout count>10");
                return null;
            }
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static bool IsPathInFolder(string folder, string path)
        {
            try
            {
                // The trailing separator keeps a sibling folder from passing as inside. Without
                // it, a base of "C:\Temp\Streaming\abc" would also match
                // "C:\Temp\Streaming\abcd\x.ts". Both sides go through GetFullPath, so ".." parts
                // are resolved before the prefix test.
                string baseFull = Path.GetFullPath((folder ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
                string full = Path.GetFullPath(path);
                // Case is ignored, so "C:\TEMP\Streaming\a\x.ts" counts as inside
                // "C:\Temp\Streaming\a\". An exception from GetFullPath, for example on an invalid
                // path character, counts as outside.
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the whole file into a byte array and wraps the bytes in an IStream, so the file
        /// stays open only while it is read. The length comes from FileInfo just before the read,
        /// and ReadBytes stops early if the file is shorter by then. Any failure, a missing file
        /// included, gives null after tracing.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        public static IStream OpenFileAsMemoryStream(string fileName)
        {
            IStream retVal = null;
            try
            {
                FileStream fileStream = new FileStream(fileName, FileMode.Open);
                FileInfo fileInfo = new FileInfo(fileName);
                long size = fileInfo.Length;
                BinaryReader binaryReader = new BinaryReader(fileStream);
                byte[] data = binaryReader.ReadBytes((Int32)size);
                // Closing the BinaryReader also closes fileStream beneath it, so no handle stays
                // on the file.
                binaryReader.Close();
                try
                {
                    // SHCreateMemStream copies the buffer into a new stream that starts at
                    // position 0.
                    retVal = NativeMethods.SHCreateMemStream(data, (UInt32)size);
                }
                catch (DllNotFoundException)
                {
                    // No Windows shell library (Mono off Windows): the same stream over the bytes.
                    retVal = new StreamAdapter(new MemoryStream(data));
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return null;
            }

            return retVal;
        }

        /// <summary>
        /// Produces a JPEG of the photo sized to width × height. The resize crops to fill while
        /// keeping the aspect ratio, and auto-orientation is added after it. The result is exported
        /// without EXIF data at quality 0.97 into a memory stream rewound to its start. A null
        /// source or any failure in the pipeline gives null.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static IStream ResizePhoto(IStream sourceStream, int width, int height)
        {
            if (sourceStream == null) return null;

            INMImageFactory2 imageFact = null;
            INMImageManager imageManager = null;
            ImageOperationFactory opFact = null;
            INMImageOperationResize opResize = null;
            INMImageOperationOrientation opOrientation = null;
            INMImageOperationList opList = null;
            INMImageOption2 option = null;
            IStream thumb = null;
            try
            {
                Int32 frameCount = 0;

                imageFact = new ImageFactoryClass();
                imageManager = null;
                // The image manager returned here also serves as the operation list and, through
                // its Option property, as the option holder below.
                imageFact.OpenImage(null, sourceStream, 0, out frameCount, out imageManager);
                opFact = new ImageOperationFactoryClass();
                opResize = ((INMImageOperationFactory)opFact).CreateOperation("Image.Operation.Resize.{CAED5A4E-31D8-4c35-AB97-857102300D2C}") as INMImageOperationResize;
                opResize.ResizeMode = ImageProcess_ResizeMode.ImageProcess_ResizeMode_Crop;
                opResize.KeepAspectRatio = true;
                opResize.CropToAspectRatio = true;
                opResize.Resolution = new tagSIZE() { cx = width, cy = height };
                opOrientation = ((INMImageOperationFactory)opFact).CreateOperation("Image.Operation.Orientation.{B3EC005C-959C-4cca-9048-592F02F82D0E}") as INMImageOperationOrientation;
                opOrientation.AutoOrientation = true;
                opList = imageManager as INMImageOperationList;
                opList.AddOperation(opResize as INMImageOperation);
                opList.AddOperation(opOrientation as INMImageOperation);
                option = imageManager.Option as INMImageOption2;
                option.AllowExifDataTransfer = false;
                option.ForceUpdatePanoramaXMP = false;
                option.JPEGPreferLossless = false;
                option.JPEGQuality = 0.97;

                // The caller owns thumb, and it is the one object the finally block does not
                // release.
                thumb = new StreamAdapter(new MemoryStream()) { IgnoreObjectNotDisposed = true };
                imageManager.ExportTo(ImageProcess_ImageFormat.ImageProcess_ImageFormat_JPEG, thumb);
                // Seeks to offset 0 from the start (origin 0 is STREAM_SEEK_SET), so the caller
                // reads from the first byte and not from the end left by the export; the zero
                // IntPtr skips the new-position output.
                thumb.Seek(0, 0, new IntPtr(0));
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return null;
            }
            finally
            {
                // Each COM object made here is released on both the success and the failure path,
                // newest first.
                if (option != null && Marshal.IsComObject(option)) Marshal.ReleaseComObject(option);
                if (opList != null && Marshal.IsComObject(opList)) Marshal.ReleaseComObject(opList);
                if (opOrientation != null && Marshal.IsComObject(opOrientation)) Marshal.ReleaseComObject(opOrientation);
                if (opResize != null && Marshal.IsComObject(opResize)) Marshal.ReleaseComObject(opResize);
                if (opFact != null && Marshal.IsComObject(opFact)) Marshal.ReleaseComObject(opFact);
                if (imageManager != null && Marshal.IsComObject(imageManager)) Marshal.ReleaseComObject(imageManager);
                if (imageFact != null && Marshal.IsComObject(imageFact)) Marshal.ReleaseComObject(imageFact);
            }

            return thumb;
        }

        /// <summary>
        /// Builds a rotate operation for 90, 180 or 270; any other value, 0 included, leaves
        /// RotateDegree as the new operation starts it. The angle is set in radians: 90 maps to
        /// 1.5π, 180 to π and 270 to π/2.
        /// </summary>
        private static INMImageOperation Rotation(int rotation)
        {
            INMImageOperationRotateFlip rotate = (INMImageOperationRotateFlip)Ellemex.Library.ImageEditOperation.OperationFactory.CreateOperation("Image.Operation.Rotate.Flip.{2A33412F-2989-43e5-BA1A-BE26DD8CB621}");
            if (rotation == 90)
                rotate.RotateDegree = Math.PI * 1.5;
            else if (rotation == 180)
                rotate.RotateDegree = Math.PI;
            else if (rotation == 270)
                rotate.RotateDegree = Math.PI / 2;

            return rotate as INMImageOperation;
        }

        /// <summary>
        /// Applies the Rotation operation for the given angle and re-encodes the photo as JPEG at
        /// quality 0.97 into a memory stream rewound to the start. If the factory or the image
        /// manager comes back null, it returns null without throwing; any thrown failure is traced
        /// and also gives null.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static IStream RotatePhoto(IStream sourceStream, int rotation)
        {
            if (sourceStream == null) return null;

            INMImageFactory2 imageFact = null;
            INMImageManager imageManager = null;
            INMImageOperationList opList = null;
            IStream thumb = null;

            try
            {
                Int32 frameCount = 0;

                imageFact = new ImageFactoryClass();
                if (imageFact != null)
                {
                    imageFact.OpenImage(null, sourceStream, 0, out frameCount, out imageManager);
                    if (imageManager != null)
                    {
                        INMImageOperation operation = Rotation(rotation);
                        opList = imageManager.OperationList;
                        opList.AddOperation(operation);

                        // The quality is set through INMImageOption on the manager itself, not
                        // through imageManager.Option as in ResizePhoto, and no EXIF or other
                        // options are changed.
                        INMImageOption option = (imageManager) as INMImageOption;
                        thumb = new StreamAdapter(new MemoryStream()) { IgnoreObjectNotDisposed = true };
                        option.JPEGQuality = 0.97;
                        imageManager.ExportTo(ImageProcess_ImageFormat.ImageProcess_ImageFormat_JPEG, thumb);
                        thumb.Seek(0, 0, new IntPtr(0));
                    }
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return null;
            }
            finally
            {
                if (opList != null && Marshal.IsComObject(opList)) Marshal.ReleaseComObject(opList);
                if (imageManager != null && Marshal.IsComObject(imageManager)) Marshal.ReleaseComObject(imageManager);
                if (imageFact != null && Marshal.IsComObject(imageFact)) Marshal.ReleaseComObject(imageFact);
            }

            return thumb;
        }

        /// <summary>
        /// Opens a file as a sequential, read-only IStream; while it is open, others may read the
        /// file but not write it. A negative result or any exception gives null. Unlike
        /// OpenFileAsMemoryStream nothing is copied, so the stream keeps the file open until it is
        /// released.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static IStream OpenOriginalAsStream(string fileName)
        {
            Trace.TraceInformation("Open Original As Stream {0}\r\n", fileName);
            IStream retVal = null;
            try
            {
                int oRet;
                try
                {
                    oRet = NativeMethods.SHCreateStreamOnFileEx(fileName, NativeMethods.STGM_READ | (uint)NativeMethods.STGM_SHARE_DENY_WRITE, NativeMethods.FILE_FLAG_SEQUENTIAL_SCAN, false, null, out retVal);
                }
                catch (DllNotFoundException)
                {
                    // No Windows shell library (Mono off Windows): the same read-only stream that
                    // lets others only read, over a FileStream.
                    retVal = new StreamAdapter(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan));
                    oRet = 0;
                }
                // Negative values are failure HRESULTs; 0 and other nonnegative values count as
                // success.
                if (oRet < 0)
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return null;
            }
            return retVal;
        }

        /// <summary>
        /// Ends the session: it stops and disposes the segmenter, deletes the Streaming folder when
        /// the delete setting is on, forces a collection, and clears IsHLSTranscoding and
        /// StreamFilePath. With no session running it skips the segmenter part and still runs the
        /// rest.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.GC.Collect")]
        public static void StopHLSTranscode()
        {
            if (StreamSegment != null)
            {
                // Stopped before the folder is deleted below, so the segmenter is no longer
                // writing there while CleanUp removes the files.
                StreamSegment.Stop();
                StreamSegment.Dispose();
                // Nulling it makes waiting OpenTranscodeHLSStream loops return null, and makes the
                // next StartCreateSegment build a new segmenter.
                StreamSegment = null;
            }
            DeleteStreamingTempFolder();
            // A full collection runs on the calling thread at every stop.
            GC.Collect();

            IsHLSTranscoding = false;
            StreamFilePath = string.Empty;

            Trace.TraceInformation("StopHLSTranscode");
        }

        /// <summary>
        /// Shows the file-damaged message once until IsError is cleared. The box is queued on the
        /// UI dispatcher with BeginInvoke, so the caller does not wait. IsError turns true even
        /// when there is no Application, so later calls stay quiet as well.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static void ShowErrorMessageBox()
        {
            if (!IsError)
            {
                Application app = Application.Current;
                if (app != null)
                {
                    app.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            string msg = Olymp.Sdk.Resources.Strings.IDS_IOERROR_READ_FILEDAMAGED;
                            // With the main window hidden, the longer UXMessageBox.Show overload
                            // is used. Any failure inside the UI callback is traced rather than
                            // thrown on the dispatcher.
                            if (Application.Current.MainWindow.Visibility == Visibility.Hidden)
                            {
                                UXMessageBox.Show(msg, Olymp.Sdk.Resources.Strings.IDS_APP_TITLE, MessageBoxButton.OK, null, true);
                            }
                            else
                            {
                                UXMessageBox.Show(msg, Olymp.Sdk.Resources.Strings.IDS_APP_TITLE);
                            }
                        }
                        catch (Exception ex)
                        {
                            MHStackTrace.Instance.Trace(ex);
                        }
                    }));
                }
                
                IsError = true;
            }
        }

        /// <summary>
        /// Tells the user that the streaming folder's drive is full. IsError limits the message to
        /// one showing until the flag is reset. BeginInvoke keeps the streaming thread from
        /// waiting on the UI. It names WPF types, so it stands apart from the streaming code that
        /// calls it, which then also runs where WPF is missing.
        /// </summary>
        public static void ShowSegmentNotEnoughSpaceMessageBox()
        {
            if (!IsError)
            {
                Application app = Application.Current;
                if (app != null)
                    app.Dispatcher.BeginInvoke(new Action(() =>
                        UXMessageBox.Show(Strings.IDS_PLUGIN_DLNA_SEGMENT_NOT_ENOUGH_SPACE, Olymp.Sdk.Resources.Strings.IDS_APP_TITLE)));
                IsError = true;
            }
        }

        /// <summary>
        /// Prepares the session folder &lt;temp&gt;\Streaming\&lt;fileName&gt; and checks space for
        /// duration; with the IsHLS setting off it does nothing and returns true. It returns false
        /// when the folder cannot be made, space is short or anything throws, and
        /// StreamingTempFolder already holds the new path in each of those cases. Example:
        /// TempFolder "D:\Cache\" with fileName "clip1" gives "D:\Cache\Streaming\clip1".
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static bool ResetStreamingTempFolder(String fileName, TimeSpan duration)
        {
            if (CommonSettings.Instance.IsHLS)
            {

                string tempFolder = Elnolin.Plugins.DLNA.Properties.Settings.Default.TempFolder;
                // A TempFolder setting that is empty or names a missing folder falls back to the
                // system temp path; IsEnoughSpace and DeleteStreamingTempFolder make the same
                // choice.
                if (tempFolder.IsNullOrEmpty() || !System.IO.Directory.Exists(tempFolder))
                {
                    tempFolder = System.IO.Path.GetTempPath();
                }

                if (!tempFolder.IsNullOrEmpty())
                {
                    // The old Streaming folder, with any earlier session's files, goes first, and
                    // only when the delete setting is on; then this session's subfolder is made.
                    DeleteStreamingTempFolder();

                    try
                    {
                        // Trailing separators are trimmed so "D:\Cache\" and "D:\Cache" give the
                        // same path, without a doubled separator.
                        tempFolder = tempFolder.TrimEnd(Path.DirectorySeparatorChar);
                        streamingTempFolder = tempFolder + Path.DirectorySeparatorChar + "Streaming" + Path.DirectorySeparatorChar + fileName;
                        Directory.CreateDirectory(streamingTempFolder);
                        if (System.IO.Directory.Exists(streamingTempFolder))
                        {
                            // The space check runs only once the folder exists, and IsEnoughSpace
                            // shows its own message when it fails.
                            if (!IsEnoughSpace(duration))
                            {
                                return false;
                            }
                        }

                        else
                        {
                            Trace.TraceInformation(@"Can't create streaming temporary folder.");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                        return false;
                    }
                }
                else
                {
                    Trace.TraceInformation(@"Can't create streaming temporary folder.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Estimates the bytes a session of this length needs and compares them with free space on
        /// the temp drive. The estimate assumes a fixed 1400 kbps video plus 192 kbps audio with
        /// 10% headroom, plus 128 KiB for playlists. On a shortfall it shows the missing amount in
        /// whole MiB, rounded down, sets IsError and returns false.
        /// </summary>
        public static bool IsEnoughSpace(TimeSpan duration)
        {
            string strTempFolder = Elnolin.Plugins.DLNA.Properties.Settings.Default.TempFolder;
            if (String.IsNullOrWhiteSpace(strTempFolder) || !Directory.Exists(strTempFolder))
            {
                strTempFolder = Path.GetTempPath();
            }

            int audioBitRate = 192000; // audio bit rate = 192kbps
            int videoBitRate = 1400000; // video bit rate = 1400kbps
            Int64 requiredFreeSpace = 0;

            // Example for one hour: 3600 × 1.1 × 1,592,000 / 8 = 788,040,000 bytes, plus 131,072,
            // gives 788,171,072 bytes.
            requiredFreeSpace = (Int64)(duration.TotalSeconds * 1.1 * (videoBitRate + audioBitRate) / 8 +           // bytes per seconds
                                        2 * 64 * 1024                          // for each of index.m3u8, streaming.m3u8, additional 64K size
                                        );

            bool isEnoughSpace = true;
            long additionalSize = 0;

            string systemDirectoryDriveLetter = GetDriveLetter(Environment.SystemDirectory);
            DriveInfo tempFolderDriveInfo = new DriveInfo(GetDriveLetter(strTempFolder));

            // Drives are compared by first character only, so a temp folder under C: matches a
            // system directory under C: whatever the rest of the paths.
            if (String.Compare(GetDriveLetter(strTempFolder), systemDirectoryDriveLetter, StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (tempFolderDriveInfo.TotalFreeSpace - requiredFreeSpace < DLNAStreamHelper.systemPartitionWarningSpace)
                {
                    // Example: on the system drive with 1,000,000,000 bytes free and the one-hour
                    // estimate, 211,828,928 bytes would remain, which is below the 524,288,000
                    // reserve. The shortfall is (788,171,072 − 1,000,000,000 + 524,288,000) / 1024
                    // / 1024 = 297 MiB after integer division.
                    additionalSize = (requiredFreeSpace - tempFolderDriveInfo.TotalFreeSpace + DLNAStreamHelper.systemPartitionWarningSpace) / 1024 / 1024;
                    isEnoughSpace = false;
                }
            }
            else if (tempFolderDriveInfo.TotalFreeSpace - requiredFreeSpace <= 0)
            {
                // Other drives need only the estimate itself, and because of <= free space exactly
                // equal to it also counts as short.
                additionalSize = (requiredFreeSpace - tempFolderDriveInfo.TotalFreeSpace) / 1024 / 1024;
                isEnoughSpace = false;
            }

            if (!isEnoughSpace)
            {
                ShowNotEnoughSpaceMessageBox(GetDriveLetter(strTempFolder), additionalSize);
                // IsError is set here directly, since ShowNotEnoughSpaceMessageBox does not check
                // or set the flag; later error boxes then stay quiet until StartHLSTranscode
                // clears it.
                IsError = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Names WPF types, so it stands apart from IsEnoughSpace, which then also runs where WPF is
        /// missing.
        /// </summary>
        private static void ShowNotEnoughSpaceMessageBox(string driveName, long additionalSize)
        {
            Application app = Application.Current;
            if (app != null)
            {
                // Dispatcher.Invoke waits until the delegate has run on the UI thread, so
                // IsEnoughSpace does not return before the box call does. The [DRIVER_NAME] and
                // [NUMBER] placeholders take the drive letter and the shortfall in MiB.
                app.Dispatcher.Invoke(new Action(() => UXMessageBox.Show(Strings.IDS_PLUGIN_DLNA_NOT_ENOUGH_SPACE.Replace("[DRIVER_NAME]", driveName).Replace("[NUMBER]", additionalSize.ToString(CultureInfo.CurrentCulture)), Olymp.Sdk.Resources.Strings.IDS_APP_TITLE)));
            }
        }

       

        /// <summary>
        /// Returns the first character of the path, upper-cased, such as "D" for "d:\media"; a null
        /// or empty path gives a single space.
        /// </summary>
        private static string GetDriveLetter(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                return path.Substring(0, 1).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            }
            return " ";
        }

        /// <summary>
        /// Removes the whole Streaming folder under the temp folder, every session subfolder
        /// included. Failures are traced and never thrown.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static void DeleteStreamingTempFolder()
        {
            // if deleteTempfilesOption on, always delete streaming folder
            if (Olymp.Sdk.Properties.CommonSettings.Instance.IsDeleteTempFolder)
            {
                string tempFolder = Elnolin.Plugins.DLNA.Properties.Settings.Default.TempFolder;
                if (tempFolder.IsNullOrEmpty() || !System.IO.Directory.Exists(tempFolder))
                {
                    tempFolder = System.IO.Path.GetTempPath();
                }

                if (!tempFolder.IsNullOrEmpty())
                {
                    try
                    {
                        tempFolder = tempFolder.TrimEnd(Path.DirectorySeparatorChar);
                        string streamingFolder = tempFolder + Path.DirectorySeparatorChar + "Streaming";

                        if (System.IO.Directory.Exists(streamingFolder))
                            CleanUp(new DirectoryInfo(streamingFolder));

                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Files go first and the folder last, since DirectoryInfo.Delete without recursion fails
        /// on a folder that is not empty. A file that cannot be deleted is traced and skipped,
        /// which keeps its folder and every parent in place while the rest is removed.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static void CleanUp(DirectoryInfo directoryInfo)
        {
            if (directoryInfo == null) return;

            foreach (FileInfo fi in directoryInfo.GetFiles())
            {
                try
                {
                    fi.Delete();
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }

            foreach (DirectoryInfo di in directoryInfo.GetDirectories())
            {
                CleanUp(di);
            }

            try
            {
                // Fails, and is traced, when anything below it could not be deleted.
                directoryInfo.Delete();
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
        }

        /// <summary>
        /// Finds an episode poster file in the metadata cache. The first folder is keyed by show,
        /// season and episode ids plus key; the second, tried only when the first yields nothing,
        /// by tvShowKey, season and episode, each with a leading "-". The result is a read-only
        /// FileStream wrapped as an IStream that the caller owns, and no match or any failure gives
        /// null.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "tv")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "TMDB")]
        public static IStream GetEpisodePoster(String tvShowTMDBId, Int64 tvShowKey, String seasonTMDBId, String season, String episodeTMDBId, String episode, String poster, String key)
        {
            String posterStreamFilePath = String.Empty;

            try
            {
                // Example: ids "10", "20", "30" and key "5" give <AppData>\tvshows\10\20\30-5\.
                String baseDirectoryForMetadataCache = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}\\tvshows\\{1}\\{2}\\{3}-{4}\\",
                    DefaultSettings.BaseDirectoryForAppData, tvShowTMDBId, seasonTMDBId, episodeTMDBId, key);
                if (Directory.Exists(baseDirectoryForMetadataCache))
                {
                    // An empty poster takes the first file listed, and EnumerateFiles promises no
                    // order. Otherwise the name without extension must equal poster exactly:
                    // "cover" matches "cover.jpg" but not "Cover.jpg".
                    posterStreamFilePath = Directory.EnumerateFiles(baseDirectoryForMetadataCache).FirstOrDefault(item => string.IsNullOrEmpty(poster) || Path.GetFileNameWithoutExtension(item) == poster);
                }

                if (String.IsNullOrEmpty(posterStreamFilePath))
                {
                    // Example: tvShowKey 7, season "2" and episode "4" give
                    // <AppData>\tvshows\-7\-2\-4\.
                    String baseDirectoryForTVDBMetadataCache = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}\\tvshows\\-{1}\\-{2}\\-{3}\\",
                    DefaultSettings.BaseDirectoryForAppData, tvShowKey, season, episode);
                    if (Directory.Exists(baseDirectoryForTVDBMetadataCache))
                    {
                       posterStreamFilePath = Directory.EnumerateFiles(baseDirectoryForTVDBMetadataCache).FirstOrDefault(item => string.IsNullOrEmpty(poster) || Path.GetFileNameWithoutExtension(item) == poster);
                    }
                }

                if (!String.IsNullOrEmpty(posterStreamFilePath))
                {
                    return new StreamAdapter(new FileStream(posterStreamFilePath, FileMode.Open, FileAccess.Read));
                }

                return null;
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return null;
            }
        }

        /// <summary>
        /// Resolves the library rows behind a file key and passes them to the overload above. Each
        /// lookup runs through MediaLibraries.LocalLibrary.Invoke at Normal priority, and any
        /// missing row ends the call with null. The episode's own primary key, as text, becomes the
        /// key part of the first cache folder.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "fileKey")]
        public static IStream GetEpisodePoster(Int64 fileKey)
        {
            // The show comes from a join of file links to shows; the link row itself is fetched
            // again below for its Season and Episode.
            Ellemex.Framework.MediaLibrary.MovieAndTVShow tvshow = MediaLibraries.LocalLibrary.Invoke(mediaLibrary =>
                mediaLibrary.Entities.MovieAndTVShowFile.Join(
                   mediaLibrary.Entities.MovieAndTVShow, mf => mf.FKMovieAndTVShow, m => m.PKMovieAndTVShow, (mf, m) => new { mf, m })
                       .Where(h => h.mf.FKFile == fileKey).Select(h => h.m).FirstOrDefault(), DispatcherPriority.Normal);

            if (tvshow == null) return null;

            Ellemex.Framework.MediaLibrary.MovieAndTVShowFile tvshowFile = MediaLibraries.LocalLibrary.Invoke(mediaLibrary =>
                mediaLibrary.Entities.MovieAndTVShowFile.Where(file => file.FKFile == fileKey).FirstOrDefault(), DispatcherPriority.Normal);

            if (tvshowFile == null) return null;

            // A file with no Season takes the show's first season row; otherwise it takes the row
            // whose Season equals the file's.
            TVShowSeason tvshowSeason = MediaLibraries.LocalLibrary.Invoke(mediaLibrary =>
                           (tvshowFile.Season.IsNullOrEmpty()) ?
                               mediaLibrary.Entities.TVShowSeason.Where(item => item.FKMovieAndTVShow == tvshowFile.FKMovieAndTVShow).FirstOrDefault() :
                               mediaLibrary.Entities.TVShowSeason.Where(item => item.FKMovieAndTVShow == tvshowFile.FKMovieAndTVShow).Where(item => item.Season == tvshowFile.Season).FirstOrDefault()
                           , DispatcherPriority.Normal);

            if (tvshowSeason == null) return null;

            // Without a Season, the episode is matched on show and Episode alone, so with several
            // seasons the first row carrying that episode value is taken.
            TVShowEpisode tvshowEpisode = MediaLibraries.LocalLibrary.Invoke(mediaLibrary =>
                           (tvshowFile.Season.IsNullOrEmpty()) ?
                                mediaLibrary.Entities.TVShowEpisode.Where(item => item.FKMovieAndTVShow == tvshowFile.FKMovieAndTVShow).Where(item => item.Episode == tvshowFile.Episode).FirstOrDefault() :
                                mediaLibrary.Entities.TVShowEpisode.Where(item => item.FKMovieAndTVShow == tvshowFile.FKMovieAndTVShow).Where(item => item.Season == tvshowFile.Season).Where(item => item.Episode == tvshowFile.Episode).FirstOrDefault()
                           , DispatcherPriority.Normal);

            if (tvshowEpisode == null) return null;

            // Poster names the file to pick; when it is empty, the first file in the folder is
            // used.
            return GetEpisodePoster(tvshow.TMDBId, tvshow.PKMovieAndTVShow, tvshowSeason.TMDBId, tvshowSeason.Season, tvshowEpisode.TMDBId, tvshowEpisode.Episode, tvshowEpisode.Posters, tvshowEpisode.PKTVShowEpisode.ToString(System.Globalization.CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Looks up the show row by primary key and hands its TMDBId, key and Posters value to the
        /// overload below; a missing row gives null.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static IStream GetTVShowPoster(Int64 key)
        {
            IStream posterStream = null;

            Ellemex.Framework.MediaLibrary.MovieAndTVShow tvshow = MediaLibraries.LocalLibrary.Invoke(mediaLibrary => (from m in mediaLibrary.Entities.MovieAndTVShow where m.PKMovieAndTVShow == key select m).FirstOrDefault(),
            DispatcherPriority.Normal);

            if (tvshow == null) return null;

            try
            {
                posterStream = GetTVShowPoster(tvshow.TMDBId, tvshow.PKMovieAndTVShow, tvshow.Posters);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return null;
            }

            return posterStream;
        }

        /// <summary>
        /// The same two-folder search as the episode and season posters, one level up:
        /// &lt;AppData&gt;\tvshows\&lt;tmdbId&gt;\ first, then
        /// &lt;AppData&gt;\tvshows\-&lt;key&gt;\. Example: tmdbId "10" and key 7 search
        /// ...\tvshows\10\ and then ...\tvshows\-7\.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "tmdb")]
        public static IStream GetTVShowPoster(String tmdbId, Int64 key, String poster)
        {
            try
            {
                String posterStreamFilePath = String.Empty;

                String baseDirectoryForMetadataCache = DefaultSettings.BaseDirectoryForAppData + "\\tvshows\\" + tmdbId + "\\";
                if (Directory.Exists(baseDirectoryForMetadataCache))
                {
                    posterStreamFilePath = Directory.EnumerateFiles(baseDirectoryForMetadataCache).FirstOrDefault(item => string.IsNullOrEmpty(poster) || Path.GetFileNameWithoutExtension(item) == poster);
                }

                if (String.IsNullOrEmpty(posterStreamFilePath))
                {
                   String  baseDirectoryForOtherMetadataCache = DefaultSettings.BaseDirectoryForAppData + "\\tvshows\\-" + key + "\\";

                    if (Directory.Exists(baseDirectoryForOtherMetadataCache))
                    {
                        posterStreamFilePath = Directory.EnumerateFiles(baseDirectoryForOtherMetadataCache).FirstOrDefault(item => string.IsNullOrEmpty(poster) || Path.GetFileNameWithoutExtension(item) == poster);
                    }
                }

                if (!String.IsNullOrEmpty(posterStreamFilePath))
                {
                    return new StreamAdapter(new FileStream(posterStreamFilePath, FileMode.Open, FileAccess.Read));
                }

                return null;
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return null;
            }
        }

        /// <summary>
        /// A null or empty season takes the show's first season row, otherwise the row for that
        /// season. A missing show or season row gives null before any folder is searched.
        /// </summary>
        public static IStream GetSeasonPoster(Int64 key, String season)
        {
            Ellemex.Framework.MediaLibrary.MovieAndTVShow tvshow = MediaLibraries.LocalLibrary.Invoke(mediaLibrary => (from m in mediaLibrary.Entities.MovieAndTVShow where m.PKMovieAndTVShow == key select m).FirstOrDefault(),
            DispatcherPriority.Normal);

            if (tvshow == null) return null;

            Ellemex.Framework.MediaLibrary.TVShowSeason tvshowSeason = MediaLibraries.LocalLibrary.Invoke(mediaLibrary =>
                (season.IsNullOrEmpty()) ?
                    (from item in mediaLibrary.Entities.TVShowSeason where item.FKMovieAndTVShow == key select item).FirstOrDefault() :
                    (from item in mediaLibrary.Entities.TVShowSeason where item.FKMovieAndTVShow == key where item.Season == season select item).FirstOrDefault()
                , DispatcherPriority.Normal);

            if (tvshowSeason == null) return null;

            return GetSeasonPoster(tvshow.TMDBId, tvshow.PKMovieAndTVShow, tvshowSeason.TMDBId, tvshowSeason.Season, tvshowSeason.Posters);
        }

        /// <summary>
        /// Searches &lt;AppData&gt;\tvshows\&lt;tvShowTMDBId&gt;\&lt;seasonTMDBId&gt;\ and then
        /// &lt;AppData&gt;\tvshows\-&lt;tvShowKey&gt;\-&lt;season&gt;\, with the same poster-name
        /// rule as the other poster lookups.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "tv")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "TMDB")]
        public static IStream GetSeasonPoster(String tvShowTMDBId, Int64 tvShowKey, String seasonTMDBId, String season, String poster)
        {
            String posterStreamFilePath = String.Empty;

            try
            {
                String baseDirectoryForMetadataCache = DefaultSettings.BaseDirectoryForAppData + "\\tvshows\\" + tvShowTMDBId + "\\" + seasonTMDBId + "\\";
                if (Directory.Exists(baseDirectoryForMetadataCache))
                {
                   posterStreamFilePath = Directory.EnumerateFiles(baseDirectoryForMetadataCache).FirstOrDefault(item => string.IsNullOrEmpty(poster) || Path.GetFileNameWithoutExtension(item) == poster);
                 }

                if (String.IsNullOrEmpty(posterStreamFilePath))
                {
                    String baseDirectoryForTVDBMetadataCache = DefaultSettings.BaseDirectoryForAppData + "\\tvshows\\-" + tvShowKey + "\\-" + season + "\\";
                    if (Directory.Exists(baseDirectoryForTVDBMetadataCache))
                    {
                        posterStreamFilePath = Directory.EnumerateFiles(baseDirectoryForTVDBMetadataCache).FirstOrDefault(item => string.IsNullOrEmpty(poster) || Path.GetFileNameWithoutExtension(item) == poster);
                    }
                }

                if (!String.IsNullOrEmpty(posterStreamFilePath))
                {
                    return new StreamAdapter(new FileStream(posterStreamFilePath, FileMode.Open, FileAccess.Read));
                }

                return null;
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return null;
            }
        }

        /// <summary>
        /// Searches &lt;AppData&gt;\movies\&lt;tmdbId&gt;-&lt;movieKey&gt;\ and then
        /// &lt;AppData&gt;\movies\-&lt;key&gt;\; a tmdbId that is empty or "-1" skips the first
        /// folder. Example: tmdbId "100", movieKey 12 and key 40 search ...\movies\100-12\ and then
        /// ...\movies\-40\.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "tmdb")]
        public static IStream GetMoviePoster(String tmdbId, Int64 movieKey, String poster, Int64 key)
        {
            try
            {
                String posterStreamFilePath = String.Empty;

                if (!tmdbId.IsNullOrEmpty() && tmdbId != "-1")
                {
                    // Directory.CreateDirectory supplies the DirectoryInfo, so a missing folder is
                    // created empty rather than raising an exception, and the search in it then
                    // finds nothing.
                    FileInfo result = Directory.CreateDirectory(DefaultSettings.BaseDirectoryForAppData + "\\movies\\" + tmdbId + "-" + movieKey + "\\").EnumerateFiles().FirstOrDefault(item => string.IsNullOrEmpty(poster) || Path.GetFileNameWithoutExtension(item.Name) == poster);
                    if (result != null)
                        posterStreamFilePath = result.FullName;
                }

                if (string.IsNullOrEmpty(posterStreamFilePath))
                {
                    FileInfo result = Directory.CreateDirectory(DefaultSettings.BaseDirectoryForAppData + "\\movies\\" + "-" + key + "\\").EnumerateFiles().FirstOrDefault(item => string.IsNullOrEmpty(poster) || Path.GetFileNameWithoutExtension(item.Name) == poster);
                    if (result != null)
                        posterStreamFilePath = result.FullName;
                }

                if (String.IsNullOrEmpty(posterStreamFilePath)) return null;

                return new StreamAdapter(new FileStream(posterStreamFilePath, FileMode.Open, FileAccess.Read));
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the file's metadata for the property set of GetMetadataPropertiesToExtract,
        /// keeping the last result so repeated calls for the same LocalPath skip extraction. The
        /// match is ordinal, so paths that differ only in letter case count as different files. A
        /// null URI or any exception gives null.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static IObjectMetadata GetObjectMetadata(Uri sourceUri)
        {
            if (sourceUri == null) return null;

            try
            {
                // The cache is used only when it holds non-null metadata, so a null result from
                // the provider is not reused and the next call extracts again.
                if (DLNAoriginalMetadata != null && DLNAfileUri != null && string.Compare(DLNAfileUri.LocalPath, sourceUri.LocalPath, StringComparison.Ordinal) == 0)
                    return DLNAoriginalMetadata;

                // The URI is recorded before extraction. If extraction throws, nothing stays
                // cached.
                DLNAfileUri = sourceUri;

                MediaPath mediapath = null;

                mediapath = new MediaPath(DLNAfileUri, false);

                DLNAoriginalMetadata =
                    GlobalMetadataProvider.GetMetadata(mediapath, GetMetadataPropertiesToExtract(), System.IO.File.GetLastWriteTimeUtc(DLNAfileUri.LocalPath), GmdsUpdate.DoNotUpdate);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                // Clears the old entry as well, so a failed call never pairs metadata from an
                // earlier file with the new URI.
                DLNAoriginalMetadata = null;
                return null;
            }
            return DLNAoriginalMetadata;
        }

        /// <summary>
        /// fileKey serves twice: it finds the linked show row here, and it names the fallback
        /// folder ...\movies\-&lt;fileKey&gt;\ in the overload.
        /// </summary>
        public static IStream GetMoviePoster(Int64 fileKey)
        {
            Ellemex.Framework.MediaLibrary.MovieAndTVShow tvshow = MediaLibraries.LocalLibrary.Invoke(mediaLibrary =>
            mediaLibrary.Entities.MovieAndTVShowFile.Join(
               mediaLibrary.Entities.MovieAndTVShow, mf => mf.FKMovieAndTVShow, m => m.PKMovieAndTVShow, (mf, m) => new { mf, m })
                   .Where(h => h.mf.FKFile == fileKey).Select(h => h.m).FirstOrDefault(),
            DispatcherPriority.Normal);

            if (tvshow == null) return null;

            return GetMoviePoster(tvshow.TMDBId, tvshow.PKMovieAndTVShow, tvshow.Posters, fileKey);
        }

        /// <summary>
        /// Builds a new array on each call, so callers may change theirs without affecting others.
        /// It includes AudioPreview and AudioSource, which StartHLSTranscode reads from the stream
        /// metadata.
        /// </summary>
        public static IPropertyKey[] GetMetadataPropertiesToExtract()
        {
            return new IPropertyKey[] {
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_FileName),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_FolderName),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_ContentType),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_MimeType),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_Album),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_AlbumArtist),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_AlbumCoverBmp),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_Artist),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_BufferingState),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_BufferWatermark),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_ChannelCount),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_MappingData),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_ContentPath),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_ContentID),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_Creator),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_Date),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_EncodingStatus),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_EncodingQuality),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_FileExtension),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_Genre),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_IsCorrupt),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_IsEditable),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_AudioSource),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_AudioPreview),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_LibraryKey),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_Modified),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_Offset),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_Rating),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_Size),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_Title),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_ItemPath),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_AudioPreview),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_AudioSource),
                              PropertyKeyFactory.Create(PredefinedPropertyKey.Property_VirtualPath),
                              PropertyKeyFactory.Create(ExtendedPropertyKey.Property_Stream_aggregateKey)
                              };
        }
    }
}
