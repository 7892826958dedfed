/*
 * Composes the plug-in through Host and checks the device screens: the sidebar Devices category, a
 * device item's scan progress, the device pages' browse entries, folder grouping of device-library
 * items and the device page's info view. Device changes go through DeviceManager.Instance and the
 * indexing manager. Pump runs the dispatcher until it is idle, so the view models' queued
 * reactions have happened before each assertion. Tests that touch the shared singletons or the
 * device library undo their changes in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using Ellemex.DeviceManagerLibrary;
using Ellemex.DeviceMonitorLib;
using Ellemex.Framework.SmmBasics;
using Ellemex.MediaLibrary;
using Elnolin.Plugins.DLNA.Helper;
using Elnolin.Plugins.DLNA.ViewModels;
using Olymp.IndexingManager;
using Olymp.Sdk;
using Olymp.Sdk.Composition;
using Olymp.Sdk.ViewModels;
using Xunit;
using LibraryFile = Ellemex.Framework.MediaLibrary.File;

using static DLNA.Tests.Host;

namespace DLNA.Tests
{
    /// <summary>
    /// The device screens from the plug-in's parts as the host composes them. Under Mono a media
    /// renderer's sidebar category can't be built (its items bind their count with WPF's Binding), nor
    /// can the photo/video and music pages (their class views hold CollectionViewGroups), so the tests
    /// report only other devices to the device manager, and take the folder grouping at its description.
    /// </summary>
    public class DeviceScreensTests
    {
        [Fact]
        public void TheDevicesSectionIsTheSidebarUPnPCategoryAndLeavesOtherDevicesOut()
        {
            using (var host = Compose())
            {
                // The section is fetched by contract name, so this checks which class the host
                // exports under that name.
                var section = host.GetExportedValue<SidebarCategory>(DeviceListSidebarCategory.ContractName);
                Assert.IsType<DeviceListSidebarCategory>(section);
                Assert.Equal("Sidebar.UPnP", section.AutomationId);

                // A media server is shown by the category neither when it arrives nor when it
                // leaves.
                var server = Device("nas", DeviceType.MediaServer);
                DeviceManager.Instance.AddDevice(server);
                // Pump lets the category handle the device manager's event before the assertion
                // reads CustomItems.
                Pump();
                Assert.Empty(section.CustomItems);
                DeviceManager.Instance.RemoveDevice(server.DeviceUri);
                Pump();
                Assert.Empty(section.CustomItems);

                // An item outside any category can be selected.
                var loose = new SidebarItem(null, MainViewMode.Undefined, null);
                ((DeviceListSidebarCategory)section).SelectedItem = loose;
                // The setter keeps the item even though no category holds it.
                Assert.Same(loose, ((DeviceListSidebarCategory)section).SelectedItem);
            }
        }

        [Fact]
        public void ADeviceScanShowsInTheProgressListUntilItIsCancelled()
        {
            using (var host = Compose())
            {
                // The cast to the concrete type gives access to its Items list.
                var progress = (ProgressInfoViewModel)host.GetExportedValue<IProgressInfoViewModel>();
                // As the Devices section makes it for a device it adds.
                using (var item = new DeviceItemViewModel(Device("phone", DeviceType.Unknown)))
                {
                    // Creating the item starts a scan for its device; after pumping, the item
                    // reports scanning and is the progress list's only entry, described by the
                    // device id, which Device also uses as the name.
                    Pump();
                    Assert.True(item.IsDeviceScanning);
                    Assert.Same(item, Assert.Single(progress.Items));
                    Assert.Equal("phone", progress.Items[0].Description);

                    Assert.True(item.CancelCommand.CanExecute(null));
                    // Cancel ends the scan, takes the item off the progress list and disables the
                    // command itself.
                    item.CancelCommand.Execute(null);
                    Pump();
                    Assert.False(item.IsDeviceScanning);
                    Assert.Empty(progress.Items);
                    Assert.False(item.CancelCommand.CanExecute(null));
                }
            }
        }

        [Fact]
        public void OnlyTheDevicesOwnEventsAndVolumesMoveItsScan()
        {
            var phone = Device("phone", DeviceType.Unknown);
            var camera = Device("camera", DeviceType.Unknown);
            using (var host = Compose())
            {
                // The phone is known to the device manager before the item is made, so the item
                // starts out scanning.
                DeviceManager.Instance.AddDevice(phone);
                using (var item = new DeviceItemViewModel(phone))
                {
                    try
                    {
                        Pump();
                        Assert.True(item.IsDeviceScanning);

                        // Removing the device ends its scan.
                        DeviceManager.Instance.RemoveDevice(phone.DeviceUri);
                        Pump();
                        Assert.False(item.IsDeviceScanning);

                        // Another device's volume being scanned is not this device scanning.
                        DeviceMediaLibraryIndexingManager.Instance.StartScanning(camera);
                        // The camera was never added to the device manager, yet its volume scan
                        // still must not show on the phone's item.
                        Pump();
                        Assert.False(item.IsDeviceScanning);

                        // Adding the phone back starts a new scan.
                        DeviceManager.Instance.AddDevice(phone);
                        Pump();
                        Assert.True(item.IsDeviceScanning);

                        // A change of the device while it is scanning stops the scan.
                        DeviceManager.Instance.AddDevice(phone);
                        Pump();
                        Assert.False(item.IsDeviceScanning);
                    }
                    finally
                    {
                        // Both scans are stopped and the phone removed, so the singletons hold
                        // nothing from this test, whichever assertion failed.
                        DeviceMediaLibraryIndexingManager.Instance.StopScanningOnDevice(camera);
                        DeviceMediaLibraryIndexingManager.Instance.StopScanningOnDevice(phone);
                        DeviceManager.Instance.RemoveDevice(phone.DeviceUri);
                        Pump();
                    }
                }
            }
        }

        [Fact]
        public void TheBrowseEntriesOfTheDevicePagesOpenTheirClassViews()
        {
            using (var host = Compose())
            {
                // Each page exports exactly one IViewModeSelector under its view mode;
                // Assert.Single fails on none or on duplicates.
                var imageVideo = Assert.Single(host.Container.GetExports<IViewModeSelector, IDictionary<string, object>>(UPnPViewModes.UPnPDeviceImageVideoLibrary));
                var music = Assert.Single(host.Container.GetExports<IViewModeSelector, IDictionary<string, object>>(UPnPViewModes.UPnPDeviceMusicBrowsing));

                Assert.Equal(UPnPViewModes.UPnPDeviceImageVideoClass, imageVideo.Value.ViewMode);
                Assert.Equal(UPnPViewModes.UPnPDeviceMusicClass, music.Value.ViewMode);
                Assert.Equal("IDS_PLUGIN_DLNA_BROWSE", imageVideo.Value.Title);
                // The Order metadata puts the image/video entry ahead of the music entry.
                Assert.True((double)imageVideo.Metadata["Order"] < (double)music.Metadata["Order"]);
            }
        }

        [Fact]
        public void TheDeviceLibrarysItemsGroupByTheirFolderWhateverItsCase()
        {
            // Three files share a folder spelled in two cases, and the fourth lies in another
            // folder; PKFile counts up from 1000, so each file gets its own key.
            var paths = new[] { "/media/phone/DCIM/a.jpg", "/media/phone/DCIM/b.mp4", "/media/phone/dcim/c.jpg", "/media/phone/Music/d.mp3" };
            var files = paths.Select((path, i) => new LibraryFile
            {
                PKFile = 1000 + i,
                Uri = new Uri(path),
                FileName = Path.GetFileNameWithoutExtension(path),
                Extension = Path.GetExtension(path),
                MediaKind = FileExtensions.GuessMediaKindByExtension(path),
            }).ToList();
            // The files are added through the library's Invoke at Normal priority, and they are
            // removed the same way in the finally block.
            MediaLibraries.DeviceLibrary.Invoke(library => files.ForEach(library.Entities.File.Add), DispatcherPriority.Normal);
            try
            {
                var items = MediaLibraries.DeviceLibrary.Invoke(library => library.Entities.File.Where(file => files.Contains(file)).Select(file => new LibraryItemViewModel(file)).ToList(), DispatcherPriority.Normal);
                var description = new UPnPFolderGroupDescription();
                // Each item's group name comes from the description, with the level and culture
                // arguments fixed.
                var names = items.Select(item => (UPnPFolderGroupName)description.GroupNameFromItem(item, 0, CultureInfo.InvariantCulture)).ToList();

                // DCIM and dcim compare equal and hash alike, so a.jpg, b.mp4 and c.jpg form one
                // group and d.mp3 another; the DCIM group sorts before Music, giving two distinct
                // names.
                Assert.Equal(names[0], names[1]);
                Assert.Equal(names[0], names[2]);
                Assert.Equal(names[0].GetHashCode(), names[2].GetHashCode());
                Assert.NotEqual(names[0], names[3]);
                Assert.True(names[0] < names[3]);
                Assert.Equal(2, names.Distinct().Count());
                // The device names no folder here, so the folder's path is shown.
                Assert.Equal("/media/phone/DCIM", names[0].ToString());

                // A plain string isn't a media item and is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => description.GroupNameFromItem("not a media item", 0, CultureInfo.InvariantCulture));
            }
            finally
            {
                MediaLibraries.DeviceLibrary.Invoke(library => files.ForEach(file => library.Entities.File.Remove(file)), DispatcherPriority.Normal);
            }
        }

        [Fact]
        public void TheDevicePageShowsTheDeviceInfoViewWhichFollowsHideOfflineFiles()
        {
            using (var host = Compose())
            {
                // The device page's content is the same instance that is exported under
                // DeviceInfo, so both contracts share one view model.
                var page = (MainViewModelBase)host.GetExportedValue<ViewModelBase>(UPnPViewModes.UPnPDeviceItem);
                var info = Assert.IsType<UPnPViewModel>(page.ContentViewModel);
                Assert.Same(info, host.GetExportedValue<ViewModelBase>(UPnPViewModes.DeviceInfo));

                var changed = new List<string>();
                // Recording every property change shows that the setting raises exactly one
                // notification.
                info.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
                ((CoreSettings)host.GetExportedValue<ICoreSettings>()).HideOfflineFiles = true;
                // Setting HideOfflineFiles on the core settings shows on the info view and raises
                // a single HideOfflineFiles change.
                Assert.True(info.HideOfflineFiles);
                Assert.Equal(new[] { "HideOfflineFiles" }, changed);
            }
        }

        /// <summary>A device with one volume, named after its id.</summary>
        private static DeviceItem Device(string id, DeviceType type)
        {
            return new DeviceItem("uuid:" + id, id, new Uri("upnp://" + id + "/"), type, new Uri("upnp://" + id + "/content/"));
        }

        /// <summary>Runs what waits on this thread's dispatcher.</summary>
        private static Host Compose()
        {
            // Under Mono a view model gets a dispatcher only once its thread has one.
            Assert.NotNull(Dispatcher.CurrentDispatcher);
            // Host composes the plug-in's catalog and sets it as the composition helper's
            // container; disposing it shuts the plug-in down and clears that container.
            return new Host();
        }

        /// <summary>
        /// Queues an action at ContextIdle that ends a nested dispatcher frame, then pushes that
        /// frame, so work queued at higher priorities runs before Pump returns.
        /// </summary>
        private static void Pump()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }
    }
}
