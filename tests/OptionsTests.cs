/*
 * Composes the plug-in through Host and checks its options against the shared media server engine.
 * It covers the advanced server settings saved and loaded through DLNAMediaServerManager,
 * EnableServer and other settings stopping or keeping the server, the transcoding settings view
 * model, and IUPnPManager's device and transcoding queries. Tests that need the server running
 * start it with StartBehindTheLicence. Client devices are built from a protocolInfo string and
 * added to the engine. Each test restores the engine entries or settings it changed in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.MediaLibrary.SmmComponents;
using Elnolin.Plugins.DLNA.Helper;
using Elnolin.Plugins.DLNA.ViewModels;
using MediaController.PlayTo;
using NMMediaServerLib;
using NMUPnPServicesLib;
using Olymp.Sdk;
using Olymp.Sdk.ViewModels;
using Xunit;
using DLNASettings = Elnolin.Plugins.DLNA.Properties.Settings;
using PluginSettings = Elnolin.Plugins.DLNA.Plugin.Properties.Settings;

using static DLNA.Tests.Host;

namespace DLNA.Tests
{
    /// <summary>
    /// The options: the server half of the option tab's Apply and Revert, the server switched through
    /// the settings, the client-device queries and the transcoding setting, from the plug-in's parts as
    /// the host composes them.
    /// </summary>
    public class OptionsTests
    {
        /// <summary>
        /// Every test works on this one process-wide engine, so state left behind would carry into
        /// the next test.
        /// </summary>
        private static NMMediaServerClass Engine => NMMediaServerClass.Default;

        [Fact]
        public void ServerSettingsAppliedComeBackOnAFreshLoadAndTheEngineHoldsThem()
        {
            // Both devices are added to the engine before the first load, so its device list
            // covers them.
            var tv = new NMMSClientDeviceClass("uuid:tv-1", "Living room TV", "192.0.2.10") { MacAddress = "00:11:22:33:44:55" };
            var tablet = new NMMSClientDeviceClass("uuid:tablet-1", "Tablet", "192.0.2.11") { MacAddress = "66:77:88:99:AA:BB" };
            using (var container = new Host())
            {
                Engine.AddClientDevice(tv);
                Engine.AddClientDevice(tablet);
                try
                {
                    // What the option tab's model gets through its Lazy<DLNAMediaServerManager>.
                    var manager = container.GetExportedValue<DLNAMediaServerManager>();
                    // A first load shows unknown MAC addresses allowed and the TV allowed, with
                    // its MAC address as the access control id.
                    AdvancedMediaServerSettings loaded = manager.LoadFromServer();
                    Assert.True(loaded.IsValid);
                    Assert.True(loaded.AllowUnknownMacAddresses);
                    AdvancedMediaServerDeviceSettings tvSettings = loaded.DeviceSettings.Single(d => d.DeviceId == "uuid:tv-1");
                    Assert.True(tvSettings.IsAllowed);
                    Assert.Equal("00:11:22:33:44:55", tvSettings.AccessControlId);

                    // As Apply sends them: the port, unknown devices refused, and the device whose flag changed.
                    var applied = new AdvancedMediaServerSettings { WebServerPort = 8200, AllowUnknownMacAddresses = false };
                    tvSettings.IsAllowed = false;
                    applied.DeviceSettings.Add(tvSettings);
                    manager.SaveToServer(applied);

                    // The engine now holds the port, the TV's access flags are cleared to 0, and
                    // the tablet, left out of the applied settings, keeps the allowed flag.
                    Assert.Equal(8200, Engine.GetServerSettingsAccessor().GetSetting("WebServerPort"));
                    Assert.Equal(0, tv.AccessFlags);
                    Assert.Equal((int)NMMS_AccessFlags.NMMS_ACCESSFLAGS_ALLOWED, tablet.AccessFlags);

                    // A fresh load reads back from the engine, not from the object that was saved.
                    AdvancedMediaServerSettings fresh = manager.LoadFromServer();
                    Assert.Equal(8200, fresh.WebServerPort);
                    Assert.False(fresh.AllowUnknownMacAddresses);
                    Assert.False(fresh.DeviceSettings.Single(d => d.DeviceId == "uuid:tv-1").IsAllowed);
                    Assert.True(fresh.DeviceSettings.Single(d => d.DeviceId == "uuid:tablet-1").IsAllowed);
                }
                finally
                {
                    Engine.RemoveClientDevice(tv.DeviceId);
                    Engine.RemoveClientDevice(tablet.DeviceId);
                    // Fixed values are written back to the engine's settings so later tests start
                    // from them.
                    Engine.GetServerSettingsAccessor().SetSetting("WebServerPort", 8099);
                    Engine.GetServerSettingsAccessor().SetSetting("AllowUnknownMacAddresses", true);
                }
            }
        }

        [Fact]
        public void SavingEnableServerOffStopsTheServerAndOnLeavesItToTheLicence()
        {
            var settings = PluginSettings.Default;
            // The original value is kept to restore it in the finally block.
            bool enableServer = settings.EnableServer;
            using (var container = new Host())
            {
                // IUPnPManager is requested first, so the container has built it before any
                // setting is saved.
                container.GetExportedValue<IUPnPManager>();
                StartBehindTheLicence(container);
                try
                {
                    // Saving EnableServer off stops the running server.
                    settings.EnableServer = false;
                    settings.Save();
                    Assert.True(WaitFor(() => !Engine.IsMediaServerRunning));

                    // Saving it on again doesn't restart it; the half-second pause would give it
                    // time to.
                    settings.EnableServer = true;
                    settings.Save();
                    Thread.Sleep(500);
                    Assert.False(Engine.IsMediaServerRunning);
                }
                finally
                {
                    settings.EnableServer = enableServer;
                    settings.Save();
                }
            }
        }

        [Fact]
        public void TheTranscodingSettingIsSavedAndLoadedBack()
        {
            var settings = DLNASettings.Default;
            TranscodeType type = settings.TranscodeType;
            TranscodeResolution resolution = settings.TranscodeResolution;
            using (var container = new Host())
            {
                try
                {
                    // The view model is fetched as a ViewModelBase under its contract name.
                    var viewModel = (StreamingTranscodingSettingViewModel)container.GetExportedValue<ViewModelBase>(StreamingTranscodingSettingViewModel.ContractName);
                    viewModel.Load();
                    // Off is selected in the type list and the slider set to 100, then Apply saves
                    // both.
                    viewModel.TranscodeTypeView.MoveCurrentTo(TranscodeType.Off);
                    viewModel.TranscodeResolution = 100;
                    viewModel.ApplyCommand.Execute(null);

                    // Reload reads the saved values back, where a slider value of 100 is stored as
                    // TranscodeResolution.Quality.
                    settings.Reload();
                    Assert.Equal(TranscodeType.Off, settings.TranscodeType);
                    Assert.Equal(TranscodeResolution.Quality, settings.TranscodeResolution);

                    // Loading again maps Quality back to 100 and selects Off.
                    viewModel.Load();
                    Assert.Equal(TranscodeType.Off, viewModel.TranscodeTypeView.CurrentItem);
                    Assert.Equal(100, viewModel.TranscodeResolution);
                }
                finally
                {
                    settings.TranscodeType = type;
                    settings.TranscodeResolution = resolution;
                    settings.Save();
                }
            }
        }

        [Fact]
        public void ASliderValueBetweenTheLevelsIsSavedAsMiddleAndPerformanceLoadsAsZero()
        {
            var settings = DLNASettings.Default;
            TranscodeResolution resolution = settings.TranscodeResolution;
            using (var container = new Host())
            {
                try
                {
                    // The same view model is also exported under its own type.
                    var viewModel = container.GetExportedValue<StreamingTranscodingSettingViewModel>();
                    // Performance in the settings loads as slider value 0.
                    settings.TranscodeResolution = TranscodeResolution.Performance;
                    viewModel.Load();
                    Assert.Equal(0, viewModel.TranscodeResolution);

                    // The value 75 lies between the levels and is saved as Middle.
                    viewModel.TranscodeResolution = 75;
                    viewModel.ApplyCommand.Execute(null);
                    Assert.Equal(TranscodeResolution.Middle, settings.TranscodeResolution);
                }
                finally
                {
                    settings.TranscodeResolution = resolution;
                    settings.Save();
                }
            }
        }

        [Fact]
        public void TranscodingChangesLeaveTheServerRunningOtherOptionChangesMakeItFollowEnableServer()
        {
            var plugin = PluginSettings.Default;
            var settings = DLNASettings.Default;
            bool enableServer = plugin.EnableServer;
            TranscodeType type = settings.TranscodeType;
            string serverName = settings.ServerName;
            using (var container = new Host())
            {
                container.GetExportedValue<IUPnPManager>();
                StartBehindTheLicence(container);
                try
                {
                    // EnableServer is turned off in memory only; the server keeps running until
                    // some change makes it follow the setting.
                    plugin.EnableServer = false;
                    var viewModel = container.GetExportedValue<StreamingTranscodingSettingViewModel>();
                    viewModel.Load();
                    // The type opposite to the current one is chosen, so Apply saves a real
                    // change.
                    viewModel.TranscodeTypeView.MoveCurrentTo(type == TranscodeType.On ? TranscodeType.Off : TranscodeType.On);
                    viewModel.ApplyCommand.Execute(null);
                    // After Apply and a half-second pause the server still runs, so a transcoding
                    // change leaves it alone.
                    Thread.Sleep(500);
                    Assert.True(Engine.IsMediaServerRunning);

                    // Changing the server name, without saving, makes the server follow
                    // EnableServer and stop.
                    settings.ServerName = serverName + " 2";
                    Assert.True(WaitFor(() => !Engine.IsMediaServerRunning));
                }
                finally
                {
                    // Restores all three settings and saves them.
                    plugin.EnableServer = enableServer;
                    settings.TranscodeType = type;
                    settings.ServerName = serverName;
                    settings.Save();
                }
            }
        }

        [Fact]
        public void TheDeviceQueriesAnswerFromTheClientDeviceAndItsProtocolInfo()
        {
            // The TV lists MP3, MP4 video and small JPEG, while the box lists only Matroska video.
            var tv = Device("uuid:tv-2", "http-get:*:audio/mpeg:DLNA.ORG_PN=MP3,http-get:*:video/mp4:*,http-get:*:image/jpeg:DLNA.ORG_PN=JPEG_SM");
            tv.ModelDescription = "Smart TV";
            var box = Device("uuid:box-2", "http-get:*:video/x-matroska:*");
            using (var container = new Host())
            {
                var upnp = container.GetExportedValue<IUPnPManager>();
                StartBehindTheLicence(container);
                Engine.AddClientDevice(tv);
                Engine.AddClientDevice(box);
                try
                {
                    // The model description comes from the client device; IsSupportMP3 is true
                    // only for the device whose protocolInfo lists MP3.
                    Assert.Equal("Smart TV", upnp.GetDeviceModeDescription("uuid:tv-2"));
                    Assert.True(upnp.IsSupportMP3("uuid:tv-2"));
                    Assert.False(upnp.IsSupportMP3("uuid:box-2"));

                    // GetDeviceProtocolInfo loads the device's entries and reports success.
                    // AutoDetectTranscoding then checks the MIME type against them: audio/mpeg and
                    // video/mp4 play as they are, while Matroska needs transcoding.
                    Assert.True(upnp.GetDeviceProtocolInfo("uuid:tv-2"));
                    Assert.False(upnp.AutoDetectTranscoding(Metadata("audio/mpeg"), MediaKind.Music));
                    Assert.False(upnp.AutoDetectTranscoding(Metadata("video/mp4"), MediaKind.Video));
                    Assert.True(upnp.AutoDetectTranscoding(Metadata("video/x-matroska"), MediaKind.Video));

                    // Another device: its own protocolInfo decides.
                    Assert.True(upnp.GetDeviceProtocolInfo("uuid:box-2"));
                    Assert.False(upnp.AutoDetectTranscoding(Metadata("video/x-matroska"), MediaKind.Video));
                    Assert.True(upnp.AutoDetectTranscoding(Metadata("video/mp4"), MediaKind.Video));

                    upnp.UnregisterDevice("uuid:tv-2");
                    // Once the device is unregistered, the description query returns an empty
                    // string.
                    Assert.Equal(string.Empty, upnp.GetDeviceModeDescription("uuid:tv-2"));
                }
                finally
                {
                    Engine.RemoveClientDevice(tv.DeviceId);
                    Engine.RemoveClientDevice(box.DeviceId);
                }
            }
        }

        [Fact]
        public void APhotoIsSentAsItIsOnlyWithinTheJpegSizeTheDeviceLists()
        {
            // The frame lists small JPEG and any PNG, the TV lists large JPEG, and the third
            // device is offline.
            var small = Device("uuid:frame-3", "http-get:*:image/jpeg:DLNA.ORG_PN=JPEG_SM,http-get:*:image/png:*");
            var large = Device("uuid:tv-3", "http-get:*:image/jpeg:DLNA.ORG_PN=JPEG_LRG");
            var offline = Device("uuid:gone-3", "http-get:*:image/jpeg:*");
            offline.IsOnline = false;
            using (var container = new Host())
            {
                var upnp = container.GetExportedValue<IUPnPManager>();
                StartBehindTheLicence(container);
                Engine.AddClientDevice(small);
                Engine.AddClientDevice(large);
                Engine.AddClientDevice(offline);
                try
                {
                    // No device has answered yet: everything is converted.
                    Assert.True(upnp.AutoDetectTranscoding(Metadata("image/jpeg", 640, 480), MediaKind.Picture));
                    // The offline device yields no protocolInfo, so the query fails.
                    Assert.False(upnp.GetDeviceProtocolInfo("uuid:gone-3"));
                    // Asked again, the device that did not answer is asked again.
                    Assert.False(upnp.GetDeviceProtocolInfo("uuid:gone-3"));

                    // With the frame's entries, a 640×480 JPEG fits JPEG_SM and plays as it is,
                    // while 800×600 and 5000×3000 are converted; PNG has no size profile in its
                    // entry, so any size passes.
                    Assert.True(upnp.GetDeviceProtocolInfo("uuid:frame-3"));
                    Assert.False(upnp.AutoDetectTranscoding(Metadata("image/jpeg", 640, 480), MediaKind.Picture));
                    Assert.True(upnp.AutoDetectTranscoding(Metadata("image/jpeg", 800, 600), MediaKind.Picture));
                    Assert.True(upnp.AutoDetectTranscoding(Metadata("image/jpeg", 5000, 3000), MediaKind.Picture));
                    Assert.False(upnp.AutoDetectTranscoding(Metadata("image/png", 5000, 3000), MediaKind.Picture));

                    // With JPEG_LRG, 3000×2000 fits and 5000×3000 doesn't.
                    Assert.True(upnp.GetDeviceProtocolInfo("uuid:tv-3"));
                    Assert.False(upnp.AutoDetectTranscoding(Metadata("image/jpeg", 3000, 2000), MediaKind.Picture));
                    Assert.True(upnp.AutoDetectTranscoding(Metadata("image/jpeg", 5000, 3000), MediaKind.Picture));
                }
                finally
                {
                    Engine.RemoveClientDevice(small.DeviceId);
                    Engine.RemoveClientDevice(large.DeviceId);
                    Engine.RemoveClientDevice(offline.DeviceId);
                }
            }
        }

        /// <summary>The licence keeps UPnPManagerViewModel from starting the server, so it is started at the manager.</summary>
        private static void StartBehindTheLicence(Host container)
        {
            // The server is started at the manager, and the wait polls until the engine reports
            // running.
            container.GetExportedValue<DLNAMediaServerManager>().StartServer();
            Assert.True(WaitFor(() => Engine.IsMediaServerRunning));
        }

        private static NMMSClientDeviceClass Device(string id, string protocolInfo)
        {
            // Each device gets its id as its name and a media controller whose SinkProtocolInfo
            // holds the given entries.
            return new NMMSClientDeviceClass(id, id, "192.0.2.30")
            {
                MediaController = new NMUPnPMediaControllerClass { SinkProtocolInfo = protocolInfo },
            };
        }

        /// <summary>
        /// Puts the MIME type in the general properties and adds one stream; the stream gets a
        /// dimension only when a width is given, so a call without sizes carries no dimension.
        /// </summary>
        private static IObjectMetadata Metadata(string mimeType, int width = 0, int height = 0)
        {
            IObjectMetadata metadata = GlobalMetadataStore.CreateEmptyObjectMetadata();
            metadata.GeneralMetadata.SetString(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType), mimeType);
            var stream = new PropertyContainer();
            if (width > 0)
            {
                stream.SetDimension(PropertyKeyFactory.Create(PredefinedPropertyKey.Dimension), new Dimension { Width = width, Height = height });
            }
            metadata.AppendStream(stream);
            return metadata;
        }
    }
}
