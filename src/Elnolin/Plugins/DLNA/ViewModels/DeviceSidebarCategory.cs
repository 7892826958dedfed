/*
 * Sidebar category for one device that holds two child entries, one for photos and videos and one
 * for music. Each entry is a DeviceContentSidebarItem carrying the device view model inside its
 * own DeviceContentItemContext. The constructor attaches the CustomItems collection to the
 * category's content before filling it, and each entry is added only when no item with its view
 * mode exists yet. The automation id combines the parent's id with this category's position among
 * its siblings.
 */
namespace Elnolin.Plugins.DLNA.ViewModels
{
    using Ellemex.Framework.SmmContracts.MediaLibrary;
    using Ellemex.Library.Extensions;
    using Ellemex.Library.Helper;
    using Elnolin.Plugins.DLNA.Resources;
    using Olymp.Sdk;
    using Olymp.Sdk.ViewModels;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Globalization;
    using System.Linq;
    using System.Windows;

    /// <summary>
    /// Represents a class for SidebarCategory which is only used for device sidebar category.
    /// </summary>
    public class DeviceSidebarCategory : SidebarCategory
    {
        /// <summary>
        /// Passed to the base constructor as the category's automation id string; the override
        /// below builds the reported id from the parent instead.
        /// </summary>
        public const string AutomationIdString = "Sidebar.UPnPDeviceSidebarItem";

        #region Fields

        /// <summary>
        /// Shared by both child entries through their item contexts.
        /// </summary>
        DeviceItemViewModel deviceItem;

        #endregion

        public DeviceSidebarCategory(string sidebarTitle, string icon, string viewMode, DeviceItemViewModel viewModel)
            : base(AutomationIdString, sidebarTitle, icon, viewMode)
        {
            this.deviceItem = viewModel;
            // CustomItems is placed into Items.Content first, and AddContent then fills that same
            // collection.
            Items.Content.Add(CustomItems);
            this.AddContent();
        }

        /// <summary>
        /// Add the 2 SidebarItem (Photo And Video) and (Music) into child collection.
        /// </summary>
        private void AddContent()
        {
            // Checking by view mode keeps AddContent from adding a second entry when one for this
            // view mode is already present.
            if (CustomItems.Any(item => item.ViewMode == "UPnPViewModes.UPnPDeviceImageVideoLibrary") == false)
            {
                var photoAndVideoItem = new DeviceContentSidebarItem(
                                                Resources.Strings.IDS_PLUGIN_DLNA_SIDEBARITEM_PHOTOANDVIDEO, 
                                                "pack://application:,,,/MediaHub.Core;Component/Resources/Icons/image_video_preview_16.png",
                                                "UPnPViewModes.UPnPDeviceImageVideoLibrary", 
                                                new DeviceContentItemContext(this.deviceItem))
                {
                    MediaKinds = new List<MediaKind>()
                                              {
                                                  MediaKind.Image,
                                                  MediaKind.Video
                                              },
                };

                CustomItems.Add(photoAndVideoItem);
            }

            if (CustomItems.Any(item => item.ViewMode == "UPnPViewModes.UPnPDeviceMusicBrowsing") == false)
            {
                var musicItem = new DeviceContentSidebarItem(
                                                Resources.Strings.IDS_PLUGIN_DLNA_SIDEBARITEM_MUSIC, 
                                                "pack://application:,,,/MediaHub.Core;Component/Resources/Icons/AudioFile.png",
                                                "UPnPViewModes.UPnPDeviceMusicBrowsing",
                                                new DeviceContentItemContext(this.deviceItem))
                {
                    MediaKinds = new List<MediaKind>()
                                              {
                                                  MediaKind.Audio
                                              },
                };

                CustomItems.Add(musicItem);
            }
        }

        #region Property AutomationId

        /// <summary>
        /// Gets the value of AutomationId Property.
        /// </summary>
        public override string AutomationId
        {
            get
            {
                // Uses the same scheme as the child items; for example, parent id "Sidebar" and
                // index 2 give "Sidebar.2", and the index is -1 if this category is not in the
                // parent's items.
                int index = this.Parent.Items.IndexOf(this);
                return string.Format(CultureInfo.InvariantCulture,
                                        "{0}.{1}", Parent.AutomationId, index);
            }
        }

        #endregion
    }
}
