/*
 * Runs the DLNA play-to plug-in against an in-process media engine. PlayToRig composes the
 * plug-in, starts its media server, puts three files into the library, adds simulated renderers
 * and picks them in PlayToModel as a user would. Each test builds a rig in a using block, drives a
 * controller or the model, and then reads the renderer's transport state and media back through
 * the engine's objects. The model, engine, registry and settings are shared singletons, so Dispose
 * undoes what the rig added, and tests put back the settings they change in finally blocks.
 * Results that arrive asynchronously are awaited with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.MediaLibrary;
using Elnolin.Plugins.DLNA.Helper;
using Elnolin.Plugins.DLNA.ViewModels;
using MediaController.PlayTo;
using NMMediaServerLib;
using NMUPnPServicesLib;
using Olymp.Sdk;
using Olymp.Sdk.Properties;
using Xunit;
using Settings = Elnolin.Plugins.DLNA.Properties.Settings;

using static DLNA.Tests.Host;

namespace DLNA.Tests
{
    /// <summary>
    /// The host's side of play-to: the plug-in composed as the host composes it, its media server
    /// started, three media files in the library, and renderers that the engine discovers.
    /// </summary>
    internal sealed class PlayToRig : IDisposable
    {
        /// <summary>
        /// Sink protocol info of a renderer that takes MP3 audio and JPEG images only. Tests expect
        /// such a renderer to report video as unplayable and to refuse clip.mp4.
        /// </summary>
        public const string Speaker = "http-get:*:audio/mpeg:DLNA.ORG_PN=MP3,http-get:*:image/jpeg:*";

        /// <summary>
        /// one.mp3, two.mp3 and clip.mp4 in a fixed temp folder. AddFiles gives them the library
        /// keys 6001, 6002 and 6003 in this order, and tests reach them by these numbers.
        /// </summary>
        public static readonly Uri[] Files = new[] { "one.mp3", "two.mp3", "clip.mp4" }.Select(n => new Uri(Path.Combine(Path.GetTempPath(), "dlna-playto-tests", n))).ToArray();

        private readonly CompositionContainer container;
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the setting's value
        /// from before the constructor overwrites it. Dispose puts it back.
        /// </summary>
        private readonly TranscodeType transcodeType = Settings.Default.TranscodeType;
        /// <summary>
        /// Id of every renderer added, each removed from the engine in Dispose.
        /// </summary>
        private readonly List<string> deviceIds = new List<string>();
        /// <summary>
        /// Controllers handed out by Controller, each told to Exit in Dispose.
        /// </summary>
        private readonly List<IPlayToDeviceController> controllers = new List<IPlayToDeviceController>();
        private readonly DLNAMediaServerManager manager;

        public PlayToRig(TranscodeType transcode)
        {
            container = new Host().Container;
            // Exports under this contract name are created before the server starts. The values
            // themselves are not kept.
            container.GetExportedValues<object>("Core.MainViewModel.Observer").ToList();
            // The test's transcoding choice is in place before the files are added and the server
            // starts. The old value was kept in transcodeType.
            Settings.Default.TranscodeType = transcode;
            AddFiles();
            manager = container.GetExportedValue<DLNAMediaServerManager>();
            manager.StartServer();
            // StartServer's effect shows on the engine, whose flag is polled until it turns true.
            Assert.True(WaitFor(() => Engine.IsMediaServerRunning));
        }

        /// <summary>
        /// A single default engine instance shared by every test. Dispose removes what a rig added
        /// to it.
        /// </summary>
        public static NMMediaServerClass Engine => NMMediaServerClass.Default;

        /// <summary>An IPv4 address of this computer on an interface that is up: renderers sit in its subnet.</summary>
        public static IPAddress LocalAddress { get; } = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .First(a => a.AddressFamily == AddressFamily.InterNetwork);

        /// <summary>
        /// Creates a simulated renderer at the local address and hands it to the engine, from which
        /// the plug-in discovers it. A null sinkProtocolInfo keeps the renderer's default. setUp
        /// runs before AddClientDevice, so a renderer can already be playing, or lack actions, when
        /// it is found.
        /// </summary>
        public NMMSClientDeviceClass AddRenderer(string id, string name, string sinkProtocolInfo = null, Action<NMUPnPMediaControllerClass> setUp = null)
        {
            var device = new NMMSClientDeviceClass(id, name, LocalAddress.ToString());
            var renderer = (NMUPnPMediaControllerClass)device.MediaController;
            renderer.SinkProtocolInfo = sinkProtocolInfo ?? renderer.SinkProtocolInfo;
            setUp?.Invoke(renderer);
            deviceIds.Add(id);
            Engine.AddClientDevice(device);
            return device;
        }

        public static PlayToDeviceItem Item(string deviceId)
        {
            // Discovery is asynchronous, so the model is polled until the renderer appears. The
            // failure message names the missing id.
            Assert.True(WaitFor(() => PlayToModel.Instance.Items.Any(i => i.DeviceId == deviceId)), deviceId + " is not listed");
            return PlayToModel.Instance.Items.First(i => i.DeviceId == deviceId);
        }

        /// <summary>The renderer's controller, the renderer chosen in the list as the user chooses it.</summary>
        public IPlayToDeviceController Controller(string deviceId)
        {
            var item = Item(deviceId);
            // Sets the index as the user's choice would. Item has already waited for the entry, so
            // FindIndex finds it.
            PlayToModel.Instance.SelectedIndex = PlayToModel.Instance.Items.ToList().FindIndex(i => i.DeviceId == deviceId);
            // The controller is recorded below so that Dispose can make it exit.
            var controller = item.Device.GetPlayToController();
            controllers.Add(controller);
            return controller;
        }

        public static NMUPNP_AVTRANSPORT_STATE State(NMMSClientDeviceClass device)
        {
            // Only the transport state is returned; the status is discarded.
            Renderer(device).AVTransport.GetTransportInfo(out NMUPNP_AVTRANSPORT_STATE state, out NMUPNP_AVTRANSPORT_STATUS status);
            return state;
        }

        /// <summary>What the renderer was told to play: the current and next URI and the current one's DIDL-Lite.</summary>
        public static string[] Media(NMMSClientDeviceClass device)
        {
            // Tests index the result: 0 is the current URI, 1 the next URI and 2 the current
            // item's DIDL-Lite.
            Renderer(device).AVTransport.GetMediaInfo(out uint tracks, out string duration, out string current, out string currentMetaData,
                out string next, out string nextMetaData, out string medium, out string writeStatus);
            return new[] { current, next, currentMetaData };
        }

        public static NMUPnPMediaControllerClass Renderer(NMMSClientDeviceClass device) => (NMUPnPMediaControllerClass)device.MediaController;

        public void Dispose()
        {
            // Teardown order: controllers exit before their renderers leave the engine. The
            // selection then goes back to the first entry, and the plug-in shuts down before
            // settings and container go.
            controllers.ForEach(c => c.Exit());
            deviceIds.ForEach(Engine.RemoveClientDevice);
            PlayToModel.Instance.SelectedIndex = 0;
            global::DLNA.Plugin.EntryPoint.OnAppShutdown();
            // The server stop is awaited but not asserted.
            WaitFor(() => !Engine.IsMediaServerRunning);
            Settings.Default.TranscodeType = transcodeType;
            container.Dispose();
            MediaLibraries.LocalLibrary.Invoke(library =>
            {
                // The rows are changed through the library's dispatcher: the files of folder 6000
                // first, then the folder itself. Single throws if the folder row is missing.
                library.Entities.File.Where(file => file.FKFolder == 6000).ToList().ForEach(file => library.Entities.File.Remove(file));
                library.Entities.Folder.Remove(library.Entities.Folder.Single(folder => folder.PKFolder == 6000));
                return 0;
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// one.mp3 and two.mp3 of 30 s and clip.mp4, put into the library as the host's indexer would;
        /// they leave it again with the rig.
        /// </summary>
        private static void AddFiles()
        {
            // All three files share one folder, so the first file's directory is that folder.
            string folder = Path.GetDirectoryName(Files[0].LocalPath);
            Directory.CreateDirectory(folder);
            MediaLibraries.LocalLibrary.Invoke(library =>
            {
                // Folder 6000 owns every file added here, and Dispose removes rows by this key.
                library.Entities.Folder.Add(new Folder { PKFolder = 6000, FolderName = folder });
                // Pre-incremented below, so the files get 6001, 6002 and 6003.
                long key = 6000;
                foreach (var path in Files.Select(f => f.LocalPath))
                {
                    // The content is 1000 zero bytes, not media. The 30 s duration exists only in
                    // the library row.
                    System.IO.File.WriteAllBytes(path, new byte[1000]);
                    library.Entities.File.Add(new Ellemex.Framework.MediaLibrary.File
                    {
                        PKFile = ++key, FKFolder = 6000, Uri = new Uri(path), FileName = Path.GetFileNameWithoutExtension(path),
                        Extension = Path.GetExtension(path), Title = Path.GetFileNameWithoutExtension(path),
                        MediaKind = FileExtensions.GuessMediaKindByExtension(path), FileSize = 1000, Duration = TimeSpan.FromSeconds(30).Ticks,
                        FileCreationTime = DateTime.UtcNow, FileModificationTime = DateTime.UtcNow, RecordAddedTime = DateTime.UtcNow,
                        IsHidden = false, StateInternal = 0,
                    });
                }
                return 0;
            }, DispatcherPriority.Normal);
        }
    }

    public class PlayToTests
    {
        /// <summary>
        /// Media item with a fixed artist, album and 30 s duration. The comma in the artist is
        /// there to test M3U escaping. MIME type, kind and size can be set for video entries.
        /// </summary>
        private sealed class Track : IUIMediaItem
        {
            public Track(Uri uri) { Uri = uri; }
            public Uri Uri { get; }
            public string DisplayName => Path.GetFileNameWithoutExtension(Uri.LocalPath);
            public string Artist => "Band, The";
            public string Album => "LP";
            public string MimeType { get; set; } = "audio/mpeg";
            public MediaKind MediaKind { get; set; } = MediaKind.Audio;
            public TimeSpan Duration => TimeSpan.FromSeconds(30);
            public float AspectRatio => 0;
            public int Width { get; set; }
            public int Height { get; set; }
        }

        /// <summary>
        /// Takes the first element whose local name is title in any namespace, so the prefixed
        /// title in DIDL-Lite matches without a namespace manager. Throws if none exists.
        /// </summary>
        private static string Title(string didl) => System.Xml.Linq.XDocument.Parse(didl).Descendants().First(e => e.Name.LocalName == "title").Value;

        [Fact]
        public void RenderersAreListedAsTheEngineFindsThemAndGoOffline()
        {
            int itemsChanged = 0;
            // Counts Items change notifications, which may come from any thread; Interlocked keeps
            // the count exact.
            System.ComponentModel.PropertyChangedEventHandler onChanged = (s, e) => { if (e.PropertyName == "Items") Interlocked.Increment(ref itemsChanged); };
            PlayToModel.Instance.PropertyChanged += onChanged;
            try
            {
                using (var rig = new PlayToRig(TranscodeType.Off))
                {
                    rig.AddRenderer("uuid:speaker", "Speaker", PlayToRig.Speaker);
                    rig.AddRenderer("uuid:tv", "TV");
                    var old = rig.AddRenderer("uuid:old", "Old TV");

                    // Items holds one entry beyond the renderers. It is first in the list and has
                    // no device, so three renderers make four entries.
                    Assert.True(Host.WaitFor(() => PlayToModel.Instance.Items.Count() == 4));
                    // Each renderer is listed as its name followed by the local address in
                    // parentheses, in the order it was added.
                    Assert.Equal(new[] { "Speaker", "TV", "Old TV" }.Select(n => n + " (" + PlayToRig.LocalAddress + ")"), PlayToModel.Instance.Items.Skip(1).Select(i => i.Name));
                    Assert.All(PlayToModel.Instance.Items.Skip(1), i => Assert.True(i.IsAvailable));

                    // Going offline keeps the entry listed but unavailable. Only removal from the
                    // engine drops it.
                    old.IsOnline = false;
                    Assert.True(Host.WaitFor(() => !PlayToRig.Item("uuid:old").IsAvailable));
                    Assert.True(PlayToRig.Item("uuid:tv").IsAvailable);

                    PlayToRig.Engine.RemoveClientDevice("uuid:old");
                    Assert.True(Host.WaitFor(() => PlayToModel.Instance.Items.Count() == 3));
                }
                // After Dispose only the device-less entry remains, and the registry holds no
                // plug-in.
                Assert.Null(Assert.Single(PlayToModel.Instance.Items).Device);
                Assert.Empty(MediaController.PlayTo.DLNA.PlayToPluginRegistry.GetInstance().EnumPlugins());
                // At least the three additions and the removal changed Items; more notifications
                // are allowed.
                Assert.True(itemsChanged >= 4);
            }
            finally
            {
                PlayToModel.Instance.PropertyChanged -= onChanged;
            }
        }

        [Fact]
        public void ChosenRendererStaysChosenWhileListedAndAnEndedPlaylistKeepsThisComputer()
        {
            var settings = CommonSettings.Instance;
            // The device type is restored in finally, and IsM3UPlaylist is set back to false
            // there.
            var deviceType = settings.DLNACurrentDeviceType;
            try
            {
                using (var rig = new PlayToRig(TranscodeType.Off))
                {
                    rig.AddRenderer("uuid:bedroom", "Bedroom TV");
                    rig.AddRenderer("uuid:lounge", "Lounge Amp");
                    Assert.True(Host.WaitFor(() => PlayToModel.Instance.Items.Count() == 3));
                    // Lounge sits at index 2 and moves to index 1 when bedroom goes. The assert
                    // below checks that the selection follows the device, not the index.
                    PlayToModel.Instance.SelectedIndex = PlayToModel.Instance.Items.ToList().FindIndex(i => i.DeviceId == "uuid:lounge");

                    PlayToRig.Engine.RemoveClientDevice("uuid:bedroom");
                    Assert.True(Host.WaitFor(() => PlayToModel.Instance.Items.Count() == 2));
                    Assert.Equal("uuid:lounge", PlayToModel.Instance.SelectedItem.DeviceId);
                    PlayToRig.Engine.RemoveClientDevice("uuid:lounge");
                    Assert.True(Host.WaitFor(() => PlayToModel.Instance.Items.Count() == 1));
                    // With the chosen renderer gone, the selection falls back to the device-less
                    // first entry.
                    Assert.Null(((PlayToDeviceItem)PlayToModel.Instance.SelectedItem).Device);

                    // A mobile receiver ends its playlist while no renderer is chosen.
                    rig.AddRenderer("uuid:bedroom", "Bedroom TV");
                    // Waits until bedroom is listed again, so the check below sees it present yet
                    // not chosen.
                    PlayToRig.Item("uuid:bedroom");
                    settings.DLNACurrentDeviceType = DLNADeviceType.Mobile_Android;
                    settings.IsM3UPlaylist = true;
                    // The object path ends in one.mp3's library key 6001. The flag output is not
                    // used.
                    PlayToRig.Engine.DataProvider.GetObjectByUri("nmh:///All%20Files/6001").OpenResourceAsStream(0, "Endplaylist.mp3", out int flag);
                    // The selection must stay on the device-less entry even though a renderer is
                    // listed.
                    Assert.Null(((PlayToDeviceItem)PlayToModel.Instance.SelectedItem).Device);
                }
            }
            finally
            {
                settings.DLNACurrentDeviceType = deviceType;
                settings.IsM3UPlaylist = false;
            }
        }

        [Fact]
        public void PlaylistOfTwoFilesIsPlayedPausedAdvancedAndStoppedOnTheRenderer()
        {
            using (var rig = new PlayToRig(TranscodeType.Off))
            {
                var tv = rig.AddRenderer("uuid:tv", "TV");
                var controller = rig.Controller("uuid:tv");
                DLNACurrentUriChangedEventArgs uriChanged = null;
                controller.CurrentUriChanged += (s, e) => uriChanged = e;

                // Both library files go to the renderer as one playlist. The asserts expect one to
                // be current and two to be queued as next.
                Assert.True(controller.SetPlaylist(PlayToRig.Files.Take(2), 1));
                controller.Play();
                // The state is read from the renderer right after the call, so Play is expected to
                // have reached it before returning.
                Assert.Equal(NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PLAYING, PlayToRig.State(tv));
                var media = PlayToRig.Media(tv);
                // The renderer gets the server's HTTP URL at the local address, not the file path.
                Assert.StartsWith("http://" + PlayToRig.LocalAddress + ":", media[0]);
                Assert.Equal("one", Title(media[2]));
                Assert.NotEqual(media[0], media[1]);
                // The controller's own view follows the renderer later, hence the wait.
                Assert.True(Host.WaitFor(() => controller.IsPlaying && controller.CanPause));

                controller.Pause();
                Assert.Equal(NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PAUSED_PLAYBACK, PlayToRig.State(tv));
                Assert.True(Host.WaitFor(() => controller.IsPaused));

                controller.Play();
                Assert.Equal(NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PLAYING, PlayToRig.State(tv));
                // Resuming keeps the same current URI.
                Assert.Equal(media[0], PlayToRig.Media(tv)[0]);
                Assert.True(Host.WaitFor(() => controller.IsPlaying && controller.CanNext));

                // Next makes the queued URI current. CurrentUriChanged then reports the previous
                // and current file URIs.
                controller.Next();
                Assert.Equal(media[1], PlayToRig.Media(tv)[0]);
                Assert.Equal("two", Title(PlayToRig.Media(tv)[2]));
                Assert.True(Host.WaitFor(() => uriChanged != null));
                Assert.Equal(PlayToRig.Files[0], uriChanged.PreviousFileUri);
                Assert.Equal(PlayToRig.Files[1], uriChanged.CurrentFileUri);

                controller.Stop();
                Assert.Equal(NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_STOPPED, PlayToRig.State(tv));
                // IsPlaying is false right after Stop, without waiting.
                Assert.False(controller.IsPlaying);
            }
        }

        [Fact]
        public void M3u8PlaylistListsEachFileBesideTheServersResource()
        {
            var settings = CommonSettings.Instance;
            var deviceType = settings.DLNACurrentDeviceType;
            // The common settings and the resolution are restored in finally. The transcode type
            // is put back by the rig's Dispose.
            var resolution = Settings.Default.TranscodeResolution;
            settings.DLNACurrentDeviceType = DLNADeviceType.Mobile_Android;
            // With a mobile Android receiver and M3U playlists on, CreatePlaylistFile is expected
            // to write an extended M3U file.
            settings.IsM3UPlaylist = true;
            try
            {
                using (var rig = new PlayToRig(TranscodeType.Off))
                {
                    rig.AddRenderer("uuid:phone", "Phone");
                    rig.Controller("uuid:phone").CreatePlaylistFile(PlayToRig.Files.Take(2).Select(f => new Track(f)).ToList(), 1);

                    // Entries point at the server's web port under /MediaServer/0/ and are named
                    // Playlist_ plus the index, with the file's extension.
                    string server = "http://" + PlayToRig.LocalAddress + ":" + PlayToRig.Engine.GetServerSettingsAccessor().GetSetting("WebServerPort") + "/MediaServer/0/";
                    var lines = System.IO.File.ReadAllLines(DLNAPlaylistFile.PlaylistFilePath);
                    // Seven lines: the #EXTM3U header, then for each of the two tracks an
                    // #EXT-X-MHR-INF line, an #EXTINF line and the track's URL.
                    Assert.Equal(7, lines.Length);
                    Assert.Equal("#EXTM3U", lines[0]);
                    // The first track's info line carries its MIME type and album but no FirstItem
                    // mark, because start index 1 names the second track.
                    Assert.StartsWith("#EXT-X-MHR-INF:MIMETYPE=audio/mpeg,ALBUM=LP", lines[1]);
                    Assert.DoesNotContain("FirstItem", lines[1]);
                    // #EXTINF holds the 30 s duration and "title - artist". The comma in "Band,
                    // The" is escaped with a backslash.
                    Assert.Equal(new[] { "#EXTINF:30,one - Band\\, The", server + "Playlist_0.mp3" }, lines.Skip(2).Take(2));
                    Assert.EndsWith(",FirstItem=Yes", lines[4]);
                    Assert.Equal(new[] { "#EXTINF:30,two - Band\\, The", server + "Playlist_1.mp3" }, lines.Skip(5).Take(2));
                    // Entry names map back to the local files, and the start index is kept as
                    // passed.
                    Assert.Equal(PlayToRig.Files[1].LocalPath, DLNAPlaylistFile.PlaylistIndexToFiles["Playlist_1"].FilePath);
                    Assert.Equal(1, DLNAPlaylistFile.StartIndex);

                    // A video transcoded at the best quality is listed at the largest size.
                    Settings.Default.TranscodeType = TranscodeType.On;
                    Settings.Default.TranscodeResolution = TranscodeResolution.Quality;
                    // The source is 1920×1080. The expected 1280×720 shows that the size listed is
                    // the transcoded one, not the source's.
                    rig.Controller("uuid:phone").CreatePlaylistFile(new[] { new Track(PlayToRig.Files[2]) { MediaKind = MediaKind.Video, MimeType = "video/mp4", Width = 1920, Height = 1080 } }, 0);
                    Assert.Contains(",WIDTH=1280,HEIGHT=720,", System.IO.File.ReadAllLines(DLNAPlaylistFile.PlaylistFilePath)[1]);
                }
            }
            finally
            {
                Settings.Default.TranscodeResolution = resolution;
                settings.DLNACurrentDeviceType = deviceType;
                settings.IsM3UPlaylist = false;
            }
        }

        [Fact]
        public void CanPlayToFollowsTheSinkProtocolInfo()
        {
            using (var rig = new PlayToRig(TranscodeType.Off))
            {
                rig.AddRenderer("uuid:speaker", "Speaker", PlayToRig.Speaker);
                // TV declares MKV video and audio/mp3 but no image type, so images are expected to
                // be unplayable.
                rig.AddRenderer("uuid:tv", "TV", "http-get:*:video/x-mkv:*,http-get:*:audio/mp3:*");
                // Offline from the start, so CanPlayTo is expected to be false for it even for
                // video.
                rig.AddRenderer("uuid:old", "Old TV").IsOnline = false;

                var speaker = PlayToRig.Item("uuid:speaker").Device;
                // For the speaker, audio/mpeg gives audio and SupportMP3, and image/jpeg gives
                // images. Having no video type means no video and no MKV.
                Assert.Equal(new[] { false, true, true }, new[] { MediaKind.VideoFile, MediaKind.AudioFile, MediaKind.ImageFile }.Select(speaker.CanPlayTo));
                Assert.True(speaker.SupportMP3);
                Assert.False(speaker.SupportMKV);

                var tv = PlayToRig.Item("uuid:tv").Device;
                Assert.Equal(new[] { true, true, false }, new[] { MediaKind.VideoFile, MediaKind.AudioFile, MediaKind.ImageFile }.Select(tv.CanPlayTo));
                Assert.True(tv.SupportMKV);
                Assert.True(tv.SupportMP3);

                // CanPlayTo is checked only once the model shows Old TV as unavailable.
                Assert.True(Host.WaitFor(() => !PlayToRig.Item("uuid:old").IsAvailable));
                Assert.False(PlayToRig.Item("uuid:old").Device.CanPlayTo(MediaKind.VideoFile));
            }
        }

        [Fact]
        public void CapabilitiesAndVolumeFollowTheRenderersServices()
        {
            using (var rig = new PlayToRig(TranscodeType.Off))
            {
                var device = rig.AddRenderer("uuid:tv", "TV", null, renderer =>
                {
                    // Changed before the engine finds the renderer: Next is unsupported, Mute is
                    // not writable, SetVolume's range is 20 to 120, and the renderer starts muted.
                    renderer.AVTransport.Configuration.SupportedActions.Remove("Next");
                    renderer.RenderingControl.WritableStateVariables.Remove("Mute");
                    renderer.RenderingControl.Configuration.SetParameterRange("SetVolume", "DesiredVolume", 20u, 120u);
                    renderer.RenderingControl.set_Mute("Master", true);
                });
                var controller = rig.Controller("uuid:tv");
                Assert.True(controller.SetPlaylist(PlayToRig.Files.Take(2), 1));
                controller.Play();
                Assert.True(Host.WaitFor(() => controller.IsPlaying && controller.CanPause && controller.IsMuted));

                // Removing Next turns CanNext off even with a second file queued, while Previous
                // stays available.
                Assert.True(controller.CanPrevious);
                Assert.False(controller.CanNext);
                // CanPlay is false while already playing.
                Assert.False(controller.CanPlay);
                Assert.True(controller.CanStop && controller.CanSeek);
                Assert.True(controller.HasIsPlaying && controller.HasVolume && controller.CanSetVolume && controller.HasIsMuted);
                // Mute can be read but not set, since Mute is no longer writable.
                Assert.False(controller.CanMute);

                // Checked to three decimals. Under the mapping below, 0.3 corresponds to a raw
                // volume of 20 + 0.3 × 100 = 50.
                Assert.Equal(0.3, controller.Volume, 3);
                var renderingControl = PlayToRig.Renderer(device).RenderingControl;
                // Relative volume maps linearly onto the declared range: 0.5 gives 20 + 0.5 × (120
                // − 20) = 70, and 1.0 gives 120.
                controller.SetVolume(0.5);
                Assert.Equal(70u, renderingControl.get_Volume("Master"));
                controller.SetVolume(1.0);
                Assert.Equal(120u, renderingControl.get_Volume("Master"));
            }
        }

        [Fact]
        public void RendererRefusingTheMediaReachesErrorHappened()
        {
            using (var rig = new PlayToRig(TranscodeType.Off))
            {
                var speaker = rig.AddRenderer("uuid:speaker", "Speaker", PlayToRig.Speaker);
                var controller = rig.Controller("uuid:speaker");
                DLNAPlayToErrorEventArgs error = null;
                controller.ErrorHappened += (s, e) => error = e;

                // clip.mp4 is neither MP3 nor JPEG, the only types this speaker accepts.
                Assert.True(controller.SetFileUri(PlayToRig.Files[2], 1));
                controller.Play();

                // The refusal comes back asynchronously, so the error is awaited with an explicit
                // limit of 15.
                Assert.True(Host.WaitFor(() => error != null, 15));
                // The error carries the COMException raised by the engine with its code, the
                // action that failed and the single affected URI.
                Assert.Equal(unchecked((int)0x800402CA), Assert.IsType<COMException>(error.Exception).ErrorCode);
                Assert.Equal(DLNAControllerActionType.PlayPlaylistVirtualItem, error.Action.Type);
                Assert.Equal(PlayToRig.Files[2], Assert.Single(error.Uris));
                // Nothing is left loaded on the renderer.
                Assert.Equal(NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_NO_MEDIA_PRESENT, PlayToRig.State(speaker));
            }
        }

        [Fact]
        public void LicenceRefusesTranscodedPlaybackAndSlideshowsAndTheRendererGetsNothing()
        {
            // With transcoding on, the controller is expected to refuse playback, report IsLimited
            // and stay stopped while raising PlaybackStateChanged.
            using (var rig = new PlayToRig(TranscodeType.On))
            {
                var tv = rig.AddRenderer("uuid:tv", "TV");
                var controller = rig.Controller("uuid:tv");
                bool stateChanged = false;
                controller.PlaybackStateChanged += (s, e) => stateChanged = true;

                Assert.True(controller.SetPlaylist(PlayToRig.Files.Take(2), 1));
                controller.Play();
                Assert.True(controller.IsLimited);
                Assert.True(controller.IsStopped);
                Assert.True(Host.WaitFor(() => stateChanged));

                // A slideshow timeline is refused as well.
                Assert.False(controller.SetTimeline(new Slideshow { Name = "Holiday" }, "Holiday"));

                // The renderer never received a URI.
                Assert.Equal(NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_NO_MEDIA_PRESENT, PlayToRig.State(tv));
                Assert.Equal(string.Empty, PlayToRig.Media(tv)[0]);
            }
        }

        /// <summary>Files outside the library (the server knows no duration for them), gone with the test.</summary>
        private static Uri[] LooseFiles(params string[] names)
        {
            // A folder apart from the library's, created if missing. Each file is 1000 zero bytes.
            string folder = Path.Combine(Path.GetTempPath(), "dlna-playto-loose");
            Directory.CreateDirectory(folder);
            return names.Select(n => Path.Combine(folder, n)).Select(path => { System.IO.File.WriteAllBytes(path, new byte[1000]); return new Uri(path); }).ToArray();
        }

        [Fact]
        public void ARendererAlreadyPlayingWhenChosenGivesItsDuration()
        {
            using (var rig = new PlayToRig(TranscodeType.Off))
            {
                // Another control point had the renderer play a track of 42 s.
                rig.AddRenderer("uuid:tv", "TV", null, renderer =>
                {
                    // Queued and started on the renderer before the engine lists it. The DIDL-Lite
                    // res gives a duration of 0:00:42.
                    renderer.PlayListEditor.Append("http://192.0.2.9/song.mp3", "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\"><item><res protocolInfo=\"http-get:*:audio/mpeg:*\" duration=\"0:00:42\">http://192.0.2.9/song.mp3</res></item></DIDL-Lite>", null);
                    renderer.ApplyPlayList(1);
                    renderer.AVTransport.Play("1");
                });
                // Choosing a renderer that is already playing is expected to yield its state and
                // duration without calling Play.
                var controller = rig.Controller("uuid:tv");
                DLNAPlayToErrorEventArgs error = null;
                controller.ErrorHappened += (s, e) => error = e;
                Assert.True(Host.WaitFor(() => controller.IsPlaying && controller.HasDuration && controller.Duration == TimeSpan.FromSeconds(42)));

                // Its events (read every 3 s) report the duration too.
                controller.Play();
                // Play on the playing renderer must raise no error. WaitFor returning false means
                // the condition never held within the limit.
                Assert.False(Host.WaitFor(() => error != null, 6));
                Assert.True(controller.IsPlaying && controller.HasDuration && controller.Duration == TimeSpan.FromSeconds(42));
            }
        }

        [Fact]
        public void DurationTheRendererFindsInTheMediaIsTakenWhenTheServerGivesNone()
        {
            // Outside the library, so the server supplies no duration.
            var loose = LooseFiles("loose.mp3");
            try
            {
                using (var rig = new PlayToRig(TranscodeType.Off))
                {
                    // Known before playing: reported in the renderer's events too.
                    rig.AddRenderer("uuid:tv", "TV", null, renderer => renderer.AVTransport.MediaDuration = TimeSpan.FromSeconds(42));
                    var controller = rig.Controller("uuid:tv");
                    DLNAPlayToErrorEventArgs error = null;
                    controller.ErrorHappened += (s, e) => error = e;
                    Assert.True(controller.SetPlaylist(loose, 1));
                    controller.Play();
                    Assert.True(Host.WaitFor(() => controller.IsPlaying && controller.HasDuration && controller.Duration == TimeSpan.FromSeconds(42)));
                    Assert.Null(error);

                    // Found while playing: only polled.
                    var speaker = rig.AddRenderer("uuid:speaker", "Speaker");
                    // The rig now holds both controllers, and Dispose exits both.
                    controller = rig.Controller("uuid:speaker");
                    Assert.True(controller.SetPlaylist(loose, 1));
                    controller.Play();
                    Assert.True(Host.WaitFor(() => controller.IsPlaying));
                    PlayToRig.Renderer(speaker).AVTransport.MediaDuration = TimeSpan.FromSeconds(42);
                    Assert.True(Host.WaitFor(() => controller.HasDuration && controller.Duration == TimeSpan.FromSeconds(42)));
                }
            }
            finally
            {
                // The loose files are deleted whether or not the test passed.
                Array.ForEach(loose, f => System.IO.File.Delete(f.LocalPath));
            }
        }

        [Fact]
        public void AFollowerThatLeftTheLibraryIsNotSentAndTheRendererMovesOn()
        {
            using (var rig = new PlayToRig(TranscodeType.Off))
            {
                var tv = rig.AddRenderer("uuid:tv", "TV");
                var controller = rig.Controller("uuid:tv");
                DLNACurrentUriChangedEventArgs uriChanged = null;
                controller.CurrentUriChanged += (s, e) => uriChanged = e;
                DLNAPlayToErrorEventArgs error = null;
                controller.ErrorHappened += (s, e) => error = e;

                // All three files. clip.mp4 is the third, with library key 6003.
                Assert.True(controller.SetPlaylist(PlayToRig.Files, 1));
                controller.Play();
                Assert.True(Host.WaitFor(() => controller.IsPlaying && controller.CanNext));
                // clip.mp4's row is removed while one.mp3 plays, which leaves two as the last file
                // still in the library.
                MediaLibraries.LocalLibrary.Invoke(library => library.Entities.File.Remove(library.Entities.File.Single(f => f.PKFile == 6003)), DispatcherPriority.Normal);

                controller.Next();
                Assert.True(Host.WaitFor(() => uriChanged != null));
                Assert.Equal(PlayToRig.Files[1], uriChanged.CurrentFileUri);
                Assert.Equal("two", Title(PlayToRig.Media(tv)[2]));
                // No next URI is queued for the removed file, and no error is raised.
                Assert.Equal(string.Empty, PlayToRig.Media(tv)[1]);
                Assert.Null(error);
            }
        }

        [Fact]
        public void WithTranscodingAPhotoResourceWithoutResolutionRanksBelowOneWithIt()
        {
            // The static transcoding flag is restored in finally.
            bool transcoding = DLNAStreamHelper.IsDLNATranscoding;
            DLNAStreamHelper.IsDLNATranscoding = true;
            try
            {
                var photo = new NMUPnPDidlObjectClass();
                photo.SetProperty("upnp:class", "object.item.imageItem.photo");
                // Two resources for one photo. With null, nothing is appended to the URL and no
                // resolution is set; the other resource carries 640x480.
                foreach (var resolution in new[] { null, "640x480" })
                {
                    var resource = new NMUPnPDidlObjectResourceClass("http://" + PlayToRig.LocalAddress + ":8099/MediaServer/0/photo" + resolution);
                    resource.SetAttribute("res@protocolInfo", "http-get:*:image/jpeg:*");
                    if (resolution != null)
                    {
                        resource.SetAttribute("res@resolution", resolution);
                    }
                    photo.AddResource(resource);
                }
                var tv = new NMMSClientDeviceClass("uuid:tv", "TV", PlayToRig.LocalAddress.ToString());
                // The resource with a resolution is expected to win even though it was added
                // second.
                Assert.Equal("640x480", MediaController.PlayTo.DLNA.DidlHelper.FindBestDidlObjectResourceForDevice(photo, tv, null).GetAttributeById("res@resolution"));
            }
            finally
            {
                DLNAStreamHelper.IsDLNATranscoding = transcoding;
            }
        }

        [Fact]
        public void FewerResourceUrisAfterAChoiceOfALaterOneGiveTheFirst()
        {
            // Two resource URIs, of which index 1 is then chosen.
            var item = new MediaController.PlayTo.DLNA.CombinedUri(new MediaController.PlayTo.DLNA.VirtualUri("nmh:///All%20Files/6001"), new MediaController.PlayTo.DLNA.FileUri(PlayToRig.Files[0]),
                new[] { "http://192.0.2.2/0", "http://192.0.2.2/1" }.Select(u => new MediaController.PlayTo.DLNA.ResourceUri(u)));
            item.SelectResourceUri(1);
            // The new list has only one URI, so the chosen index 1 no longer exists, and the item
            // is expected to fall back to the first.
            item.SetResourceUris(new[] { new MediaController.PlayTo.DLNA.ResourceUri("http://192.0.2.2/2") });
            Assert.Equal("http://192.0.2.2/2", item.ResourceUri.OriginalString);
        }

        [Fact]
        public void AMobileReceiverGoingOnToAnEntryWithoutExtensionIsFollowed()
        {
            var settings = CommonSettings.Instance;
            var deviceType = settings.DLNACurrentDeviceType;
            settings.DLNACurrentDeviceType = DLNADeviceType.Mobile_Android;
            settings.IsM3UPlaylist = true;
            try
            {
                using (var rig = new PlayToRig(TranscodeType.Off))
                {
                    var phone = rig.AddRenderer("uuid:phone", "Phone");
                    var controller = rig.Controller("uuid:phone");
                    DLNACurrentUriChangedEventArgs uriChanged = null;
                    controller.CurrentUriChanged += (s, e) => uriChanged = e;
                    // two gets application/ogg as its MIME type. The entry checked below has no
                    // extension.
                    controller.CreatePlaylistFile(new List<IUIMediaItem> { new Track(PlayToRig.Files[0]), new Track(PlayToRig.Files[1]) { MimeType = "application/ogg" } }, 0);
                    controller.Play();
                    Assert.True(Host.WaitFor(() => controller.IsPlaying));

                    // The receiver goes on to the playlist's second entry, which has no extension (its kind is not known).
                    string entry = System.IO.File.ReadAllLines(DLNAPlaylistFile.PlaylistFilePath).Last();
                    Assert.EndsWith("/Playlist_1", entry);
                    var renderer = PlayToRig.Renderer(phone);
                    // The renderer's playlist is replaced with that single entry and empty
                    // metadata, then played from track 1, without the controller's involvement.
                    renderer.PlayListEditor.Clear();
                    renderer.PlayListEditor.Append(entry, string.Empty, null);
                    renderer.ApplyPlayList(1);
                    renderer.AVTransport.Play("1");
                    Assert.True(Host.WaitFor(() => uriChanged != null));
                    // The controller maps the bare entry name back to two.mp3. Only the local
                    // paths are compared.
                    Assert.Equal(PlayToRig.Files[1].LocalPath, uriChanged.CurrentFileUri.LocalPath);
                }
            }
            finally
            {
                settings.DLNACurrentDeviceType = deviceType;
                settings.IsM3UPlaylist = false;
            }
        }
    }
}
