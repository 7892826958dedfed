/*
 * Opens library files and slideshows through UPnPData the way the media server engine does, and
 * checks their resources, metadata, streamed bytes, thumbnails and licence refusals. The
 * constructor creates a fresh folder, points the TempFolder setting at it, and sets transcoding to
 * Off at Middle resolution. A test adds media with AddFile or SlideshowItem, wraps files with
 * Item, and reads results back through Open, ReadAll and Value. Dispose undoes the shared state:
 * the HLS segmenter, library entries, the composition container, the CommonSettings flags and the
 * three saved settings. It deletes the folder last; xUnit calls it after every test, because these
 * settings and statics are process-wide.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Threading;
using DLNA.Plugin;
using Elnolin.Plugins.DLNA.Data;
using Elnolin.Plugins.DLNA.Helper;
using Elnolin.Plugins.DLNA.Properties;
using Elnolin.Plugins.DLNA.ViewModels;
using Ellemex.Framework.SmmContracts;
using Ellemex.MediaLibrary;
using MediaController.PlayTo;
using Olymp.Sdk;
using Olymp.Sdk.Properties;
using Xunit;
using Lib = Ellemex.Framework.MediaLibrary;
using MediaKind = Ellemex.Framework.SmmContracts.MediaLibrary.MediaKind;

namespace DLNA.Tests
{
    /// <summary>
    /// Resources of library files and slideshows, opened through UPnPData as the media server engine
    /// opens them. Each test has its own folder of media files and library entries, removed after it.
    /// </summary>
    public class StreamingTests : IDisposable
    {
        /// <summary>
        /// AddFile writes these arrays to disk, and tests compare the streamed bytes against the
        /// same arrays, so changing one changes what every test using it expects.
        /// </summary>
        private static readonly byte[] Song = Encoding.ASCII.GetBytes("ID3 the song's bytes");
        private static readonly byte[] Clip = Encoding.ASCII.GetBytes("ftyp the clip's bytes");
        private static readonly byte[] Photo = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };

        /// <summary>
        /// A GUID keeps each test instance in its own folder; Dispose deletes it recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dlna-streaming-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// These are the files AddFile put in the library, in order. Its Count gives the next key,
        /// and Dispose removes each one.
        /// </summary>
        private readonly List<Lib.File> files = new List<Lib.File>();
        /// <summary>
        /// Field initializers run before the constructor body overwrites these settings, so they
        /// hold the values Dispose restores.
        /// </summary>
        private readonly string tempFolder = Settings.Default.TempFolder;
        private readonly TranscodeType transcodeType = Settings.Default.TranscodeType;
        private readonly TranscodeResolution transcodeResolution = Settings.Default.TranscodeResolution;
        /// <summary>
        /// Only SlideshowItem sets this; Dispose removes it from the library.
        /// </summary>
        private Lib.Slideshow slideshow;

        public StreamingTests()
        {
            // The folder must exist before TempFolder points at it and before AddFile writes into
            // it.
            Directory.CreateDirectory(folder);
            Settings.Default.TempFolder = folder;
            // This is the baseline; tests that need transcoding or another resolution set them
            // again themselves.
            Settings.Default.TranscodeType = TranscodeType.Off;
            Settings.Default.TranscodeResolution = TranscodeResolution.Middle;
        }

        public void Dispose()
        {
            // The HLS transcode and IsError are static, so they are reset here, before the folder
            // is deleted, and cannot carry into the next test.
            DLNAStreamHelper.StopHLSTranscode();
            DLNAStreamHelper.IsError = false;
            // Library changes go through the library's Invoke at Normal priority, the same way
            // AddFile adds them.
            MediaLibraries.LocalLibrary.Invoke(library =>
            {
                files.ForEach(file => library.Entities.File.Remove(file));
                library.Entities.Slideshow.Remove(slideshow);
            }, DispatcherPriority.Normal);
            // Disposing and clearing the shared container means the next test does not inherit one
            // built during this test.
            CompositionHelper.Default.Container?.Dispose();
            CompositionHelper.Default.Container = null;
            // These are the CommonSettings flags the tests change, put back to the values the
            // tests assume at the start.
            var common = CommonSettings.Instance;
            common.DLNACurrentDeviceType = DLNADeviceType.DLNA;
            common.IsHLS = false;
            common.IsM3UPlaylist = false;
            common.IsIncludeOriginalResourceWhenTranscoding = false;
            Settings.Default.TempFolder = tempFolder;
            Settings.Default.TranscodeType = transcodeType;
            Settings.Default.TranscodeResolution = transcodeResolution;
            // This runs last, once nothing is expected to use the folder; true also removes
            // everything inside it.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes the bytes to the test folder and adds a matching library File. Keys start at 5001
        /// and grow by one per file, so the second file gets 5002. "song.mp3" gives FileName and
        /// Title "song" and Extension ".mp3". Duration is always 30 seconds in ticks. AspectRatio
        /// is width over height, so 1920x1080 gives about 1.78; a width without a height fails
        /// there.
        /// </summary>
        private Lib.File AddFile(string name, MediaKind kind, byte[] bytes, int? width = null, int? height = null)
        {
            string path = Path.Combine(folder, name);
            System.IO.File.WriteAllBytes(path, bytes);
            var file = new Lib.File
            {
                PKFile = 5001 + files.Count,
                Uri = new Uri(path),
                FileName = Path.GetFileNameWithoutExtension(name),
                Extension = Path.GetExtension(name),
                Title = Path.GetFileNameWithoutExtension(name),
                MediaKind = kind,
                FileSize = bytes.Length,
                Duration = TimeSpan.FromSeconds(30).Ticks,
                Width = width,
                Height = height,
                AspectRatio = width.HasValue ? (float)width.Value / height.Value : 0,
                FileCreationTime = DateTime.UtcNow,
                FileModificationTime = DateTime.UtcNow,
            };
            // The add runs on the library's dispatcher; the file is recorded afterwards so Dispose
            // removes it.
            MediaLibraries.LocalLibrary.Invoke(library => library.Entities.File.Add(file), DispatcherPriority.Normal);
            files.Add(file);
            return file;
        }

        /// <summary>A library file's item, as the content directory hands it to the engine.</summary>
        private static UPnPData Item(Lib.File file)
        {
            // Each call builds a new UPnPFileItem over the local library with video type Video,
            // which the playback-stopped test relies on.
            return new UPnPData(new UPnPFileItem(file, MediaLibraries.LocalLibrary, DLNAStreamHelper.VideoType.Video), null);
        }

        /// <summary>
        /// Builds the slideshow "Holiday" with key 5001 and 12-second slides. Its Id is the first
        /// added file's key (5001), or 0 when no file was added. The slideshow is stored in the
        /// field for Dispose, so a test can make only one.
        /// </summary>
        private UPnPData SlideshowItem()
        {
            slideshow = new Lib.Slideshow { PKSlideshow = 5001, Id = files.Count > 0 ? files[0].PKFile : 0, Name = "Holiday", SlideDuration = TimeSpan.FromSeconds(12).Ticks };
            MediaLibraries.LocalLibrary.Invoke(library => library.Entities.Slideshow.Add(slideshow), DispatcherPriority.Normal);
            return new UPnPData(new UPnPSlideshowItem(slideshow, slideshow.Name, MediaLibraries.LocalLibrary), null);
        }

        /// <summary>
        /// Asks for the resource at index under the file name a device would request. The stream is
        /// read to bytes, and null means the engine returned no stream. The tests see flag -1 when
        /// the bytes are served and 1 when the licence refuses.
        /// </summary>
        private static byte[] Open(UPnPData item, int index, string fileName, out int flag)
        {
            return ReadAll(item.OpenResourceAsStream(index, fileName, out flag));
        }

        /// <summary>
        /// Drains a COM IStream into a byte array. A null stream gives null rather than an empty
        /// array.
        /// </summary>
        private static byte[] ReadAll(IStream stream)
        {
            if (stream == null)
            {
                return null;
            }
            var bytes = new MemoryStream();
            var buffer = new byte[4096];
            // IStream.Read reports how many bytes it read through this unmanaged int. It is freed
            // in the finally block even if a read throws.
            IntPtr count = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                do
                {
                    stream.Read(buffer, buffer.Length, count);
                    // Writes exactly the count read. A read of 0 adds nothing and ends the loop,
                    // so a short read in the middle does not stop it.
                    bytes.Write(buffer, 0, Marshal.ReadInt32(count));
                }
                while (Marshal.ReadInt32(count) > 0);
            }
            finally
            {
                Marshal.FreeHGlobal(count);
            }
            return bytes.ToArray();
        }

        /// <summary>A value of the resource's metadata as the engine reads it (general, or of a stream).</summary>
        private static object Value(UPnPData item, int index, PredefinedPropertyKey key, int stream = -1)
        {
            // A negative stream, the default, reads general metadata; otherwise the numbered
            // stream's metadata is read. Values are looked up by the key's legacy id.
            var metadata = item.get_MediaObjectMetaData(index);
            var container = stream < 0 ? metadata.GetGeneralMetaData() : metadata.GetStreamMetaData(stream);
            return container.GetValue(PropertyKeyFactory.Create(key).LegacyId);
        }

        [Fact]
        public void OriginalResourceIsTheFilesBytesDescribedByItsMetadata()
        {
            // With transcoding Off, an audio file has one untranscoded resource that serves its
            // bytes unchanged with flag -1.
            var item = Item(AddFile("song.mp3", MediaKind.Audio, Song));

            Assert.Equal("object.item.audioItem", item.UPnPMediaClass);
            Assert.Equal(1, item.ResourceCount);
            Assert.False(item.get_IsTranscoded(0));
            Assert.Equal("audio/mpeg", Value(item, 0, PredefinedPropertyKey.MimeType));
            Assert.Equal(Song, Open(item, 0, "song.mp3", out int flag));
            Assert.Equal(-1, flag);

            // A file outside the library, as play-to hands it to the server.
            string outside = Path.Combine(folder, "outside.mp3");
            System.IO.File.WriteAllBytes(outside, Song);
            // A file known only by its Uri, with no library entry, still streams the same bytes.
            Assert.Equal(Song, Open(new UPnPData(new UPnPFileItem(new Uri(outside)), null), 0, "outside.mp3", out flag));
        }

        [Fact]
        public void ItemsMadeWhileBrowsingAreNotKeptByThePlaybackStoppedEvent()
        {
            var song = AddFile("song.mp3", MediaKind.Audio, Song);
            // Reads the controller's private static playbackStopped delegate through reflection
            // and counts its handlers, or 0 when it is null.
            Func<int> handlers = () => ((Delegate)typeof(MediaController.PlayTo.DLNA.DLNAPlayToDeviceController).GetField("playbackStopped", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))?.GetInvocationList().Length ?? 0;
            Item(song);
            // The baseline is taken after one item exists, so only the items made afterwards are
            // compared.
            int before = handlers();

            Item(song);
            Item(song);

            // Two more items must leave the handler count unchanged.
            Assert.Equal(before, handlers());
        }

        [Fact]
        public void ThumbnailComesFromTheLibrarysThumbnailProvider()
        {
            var item = Item(AddFile("photo.jpg", MediaKind.Image, Photo));

            // The 160x120 thumbnail stream must equal the photo file's own bytes.
            Assert.Equal(Photo, ReadAll(item.OpenThumbnailAsStream(160, 120)));
        }

        [Fact]
        public void TranscodedStreamsAreRefusedByTheLicence()
        {
            var song = AddFile("song.mp3", MediaKind.Audio, Song);
            var clip = AddFile("clip.mp4", MediaKind.Video, Clip);
            // Transcoding is On for both cases below, which differ only by device type and the
            // playlist flag.
            Settings.Default.TranscodeType = TranscodeType.On;
            var common = CommonSettings.Instance;

            // A mobile receiver playing the plug-in's playlist: the refusal is raised as LicenseLimited.
            common.DLNACurrentDeviceType = DLNADeviceType.Mobile_iOS;
            common.IsM3UPlaylist = true;
            DLNACheckLicenseEventArgs limited = null;
            EventHandler<DLNACheckLicenseEventArgs> onLimited = (sender, e) => limited = e;
            // The entry "song_3" points at the song; asking for "song_3.mp3" makes the event
            // report index 3 and the song's path. The finally block removes the entry from the
            // static map.
            DLNAPlaylistFile.PlaylistIndexToFiles["song_3"] = new DLNAPlaylistFileInfo(song.Uri.LocalPath, "audio/mpeg", TimeSpan.FromSeconds(30));
            // This is a static event, so the handler is removed in the finally block and cannot
            // outlive the test.
            UPnPFileItem.LicenseLimited += onLimited;
            try
            {
                // The refusal gives no stream; the event data, not the flag, carries the details.
                Assert.Null(Open(Item(song), 0, "song_3.mp3", out int flag));
                Assert.NotNull(limited);
                Assert.Equal(song.Uri.LocalPath, limited.FilePath);
                Assert.Equal(3, limited.Index);
                Assert.False(limited.IsVideo);
            }
            finally
            {
                UPnPFileItem.LicenseLimited -= onLimited;
                DLNAPlaylistFile.PlaylistIndexToFiles.Remove("song_3");
            }

            // A mobile player asking for a transcoded resource: the refusal is the licence flag.
            common.IsM3UPlaylist = false;
            // For an iOSPlayer, the clip's resource 2 is transcoded; opening it gives no stream
            // and flag 1.
            common.DLNACurrentDeviceType = DLNADeviceType.iOSPlayer;
            var item = Item(clip);
            Assert.True(item.get_IsTranscoded(2));
            Assert.Null(Open(item, 2, "clip.mp4", out int licenceFlag));
            Assert.Equal(1, licenceFlag);
        }

        [Fact]
        public void HlsPlaylistAndSegmentAreServedAndASegmentOutsideTheFolderIsRefused()
        {
            var clip = AddFile("clip.mp4", MediaKind.Video, Clip);
            CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.iOSPlayer;
            CommonSettings.Instance.IsHLS = true;
            var item = Item(clip);

            // A file gone from the disk starts no segmenter.
            DLNAStreamHelper.StartHLSTranscode(new Uri(Path.Combine(folder, "gone.mp4")), TranscodeResolution.Middle, true, TimeSpan.FromSeconds(30), 5, 0);
            Assert.Null(DLNAStreamHelper.StreamSegment);

            // What UPnPFileItem does for a mobile player's "nmh.m3u8" once the licence lets it.
            Assert.True(DLNAStreamHelper.ResetStreamingTempFolder("clip", TimeSpan.FromSeconds(30)));
            DLNAStreamHelper.StartHLSTranscode(clip.Uri, TranscodeResolution.Middle, true, TimeSpan.FromSeconds(30), 5, 0);
            // StreamFilePath is set the way UPnPFileItem sets it before serving the playlist
            // below.
            DLNAStreamHelper.StreamFilePath = clip.Uri.LocalPath;

            // The playlist at index 5 must start with "#EXTM3U". Single also requires exactly one
            // line ending in ".ts".
            string playlist = Encoding.ASCII.GetString(Open(item, 5, "5nmh.m3u8", out int flag));
            Assert.StartsWith("#EXTM3U", playlist);
            string segment = playlist.Split('\n').Single(line => line.EndsWith(".ts", StringComparison.Ordinal));
            Assert.Equal(Clip, Open(item, 5, segment, out flag));

            // A real file is placed in the parent of the streaming folder. Asking for it with
            // "../" must still give null.
            string outside = Path.Combine(Path.GetDirectoryName(DLNAStreamHelper.StreamingTempFolder), "segmentFileOutside.ts");
            System.IO.File.WriteAllBytes(outside, Song);
            Assert.Null(Open(item, 5, "../segmentFileOutside.ts", out flag));
        }

        [Fact]
        public void PhotoIsResizedToTheDevicesLimit()
        {
            // With transcoding On, a 4000x3000 photo is scaled to a height of 1080 with its 4:3
            // shape kept: 4000 / 3000 × 1080 = 1440, so 1440x1080.
            Settings.Default.TranscodeType = TranscodeType.On;
            var item = Item(AddFile("photo.jpg", MediaKind.Image, Photo, 4000, 3000));

            Assert.True(item.get_IsTranscoded(0));
            Assert.Equal("image/jpeg", Value(item, 0, PredefinedPropertyKey.MimeType));
            Assert.Equal("1440x1080", Value(item, 0, PredefinedPropertyKey.VideoDimensions, 0));
            Assert.Equal(Photo, Open(item, 0, "photo.jpg", out int flag));
        }

        [Fact]
        public void SlideshowStreamsTheHostsTimelineThroughTheTranscoder()
        {
            // A file is added first, so the slideshow's Id is 5001; the Host is built before the
            // slideshow item.
            AddFile("photo.jpg", MediaKind.Image, Photo);
            new Host();
            var item = SlideshowItem();

            Assert.Equal("Holiday", item.DisplayName);
            // 12.0 is the SlideDuration of 12 seconds, read back in seconds.
            Assert.Equal(12.0, Value(item, 0, PredefinedPropertyKey.Duration));
            // The timeline is opened with a null name and read as UTF-8 text.
            string timeline = Encoding.UTF8.GetString(Open(item, 0, null, out int flag));
            // 120000000 is 12 seconds in 100-nanosecond ticks (12 × 10,000,000).
            Assert.Contains("Duration=\"120000000\"", timeline);
            // 1280x720 follows from the constructor's Middle resolution.
            Assert.Contains("Width=\"1280\" Height=\"720\"", timeline);
            Assert.Equal(Photo, ReadAll(item.OpenThumbnailAsStream(160, 120)));
        }

        [Fact]
        public void ARotatedVideoStreamsToAMobilePlayerInEachOfItsTranscodedResources()
        {
            var clip = AddFile("clip.mp4", MediaKind.Video, Clip, 1920, 1080);
            new Host();
            CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.AndroidPlayer;

            // For an AndroidPlayer, each of resources 1 to 6 must yield a timeline stream.
            for (int index = 1; index <= 6; index++)
            {
                Assert.NotNull(UPnPFileItem.GetTimelineStream(index, clip.Uri));
            }
        }

        [Fact]
        public void SlideshowIsHeldBackByTheLicence()
        {
            new Host();
            CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.Mobile_iOS;
            CommonSettings.Instance.IsHLS = true;

            // A Mobile_iOS device with HLS asking for the slideshow's playlist gets no stream and
            // flag 1, and no segmenter is started.
            Assert.Null(Open(SlideshowItem(), 0, "nmh.m3u8", out int flag));
            Assert.Equal(1, flag);
            Assert.Null(DLNAStreamHelper.StreamSegment);
        }

        /// <summary>
        /// Count is the number of resources and index is the one checked. A null transcodedTo means
        /// untranscoded. DLNA with Off keeps one MP4; On at Performance gives one 640x360 MPEG-TS;
        /// On with the original included gives two, the original at index 1. Mobile_Android on Auto
        /// transcodes at 1920x1080. AndroidPlayer gives seven resources, the fifth a 320x180 HLS
        /// playlist.
        /// </summary>
        [Theory]
        [InlineData(DLNADeviceType.DLNA, TranscodeType.Off, TranscodeResolution.Quality, false, 1, 0, null, "video/mp4")]
        [InlineData(DLNADeviceType.DLNA, TranscodeType.On, TranscodeResolution.Performance, false, 1, 0, "640x360", "video/vnd.dlna.mpeg-tts")]
        [InlineData(DLNADeviceType.DLNA, TranscodeType.On, TranscodeResolution.Quality, true, 2, 1, null, "video/mp4")]
        [InlineData(DLNADeviceType.Mobile_Android, TranscodeType.Auto, TranscodeResolution.Quality, false, 1, 0, "1920x1080", "video/vnd.dlna.mpeg-tts")]
        [InlineData(DLNADeviceType.AndroidPlayer, TranscodeType.Off, TranscodeResolution.Quality, false, 7, 4, "320x180", "video/vnd.apple.mpegURL")]
        public void DeviceAndTranscodeSettingsChooseTheVideosResources(DLNADeviceType device, TranscodeType type, TranscodeResolution resolution, bool includeOriginal, int count, int index, string transcodedTo, string mimeType)
        {
            var clip = AddFile("clip.mp4", MediaKind.Video, Clip, 1920, 1080);
            CommonSettings.Instance.DLNACurrentDeviceType = device;
            CommonSettings.Instance.IsIncludeOriginalResourceWhenTranscoding = includeOriginal;
            Settings.Default.TranscodeType = type;
            Settings.Default.TranscodeResolution = resolution;
            var item = Item(clip);

            Assert.Equal(count, item.ResourceCount);
            Assert.Equal(transcodedTo != null, item.get_IsTranscoded(index));
            // An untranscoded resource reports the file's own 1920x1080 on stream 0.
            Assert.Equal(transcodedTo ?? "1920x1080", Value(item, index, PredefinedPropertyKey.VideoDimensions, 0));
            Assert.Equal(mimeType, Value(item, index, PredefinedPropertyKey.MimeType));
        }

        [Theory]
        [InlineData("clip.mp4", false)]
        [InlineData("clip.mkv", true)]
        public void AutoTranscodesForAnIOSPlayerWhatItCannotPlay(string name, bool transcoded)
        {
            var clip = AddFile(name, MediaKind.Video, Clip);
            CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.iOSPlayer;
            Settings.Default.TranscodeType = TranscodeType.Auto;
            // The helper's static transcode type is set to Auto as well as the setting.
            DLNAStreamHelper.DLNATranscodeType = Settings.Default.TranscodeType;
            // Metadata is read from the clip's path with no requested keys. AutoDetectTranscode
            // then decides whether IsDLNATranscoding is set: .mkv yes, .mp4 no.
            var metadata = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataProvider.GetMetadata(new Ellemex.Framework.SmmBasics.MediaPath(clip.Uri, false), new IPropertyKey[0], DateTime.UtcNow);

            UPnPFileItem.AutoDetectTranscode(metadata, MediaKind.Video);

            Assert.Equal(transcoded, DLNAStreamHelper.IsDLNATranscoding);
        }

        /// <summary>
        /// DLNA at Middle gives one 1280x720 profile, SonyTV at Performance one 320x240, and
        /// PrivateTV six starting at 1920x1080. Each of these rows expects MPEG-TS.
        /// </summary>
        [Theory]
        [InlineData(DLNADeviceType.DLNA, TranscodeResolution.Middle, 1, "1280x720", "video/vnd.dlna.mpeg-tts")]
        [InlineData(DLNADeviceType.SonyTV, TranscodeResolution.Performance, 1, "320x240", "video/vnd.dlna.mpeg-tts")]
        [InlineData(DLNADeviceType.PrivateTV, TranscodeResolution.Performance, 6, "1920x1080", "video/vnd.dlna.mpeg-tts")]
        public void DeviceAndResolutionChooseTheSlideshowsProfiles(DLNADeviceType device, TranscodeResolution resolution, int count, string first, string mimeType)
        {
            new Host();
            CommonSettings.Instance.DLNACurrentDeviceType = device;
            Settings.Default.TranscodeResolution = resolution;
            var item = SlideshowItem();

            Assert.Equal(count, item.ResourceCount);
            // The resolution is read from stream 0 of the first resource.
            Assert.Equal(first, Value(item, 0, PredefinedPropertyKey.Resolution, 0));
            Assert.Equal(mimeType, Value(item, 0, PredefinedPropertyKey.MimeType));
        }
    }
}
