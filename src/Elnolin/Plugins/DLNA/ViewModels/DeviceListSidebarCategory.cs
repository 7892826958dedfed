using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Elnolin.Plugins.DLNA.Helper;
using Elnolin.Plugins.DLNA.Resources;
using Olymp.Sdk.Helper;
using Olymp.Sdk.ViewModels;
using Ellemex.DeviceManagerLibrary;
using Ellemex.DeviceMonitorLib;
using Ellemex.Framework.SmmContracts.MediaLibrary;
#if DEBUG
#endif

namespace Elnolin.Plugins.DLNA.ViewModels
{
    /// <summary>
    /// Represents the "Devices" section in the sidebar
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
    [Export(ContractName, typeof(SidebarCategory))]
    public class DeviceListSidebarCategory : SidebarCategory
    {
        /// <summary>
        /// Contract name
        /// </summary>
        public const string ContractName = "Sidebar.UPnP";
        private SidebarItem selectedItem;
        private int selectedItemRecursionCounter;
        /// <summary>
        /// Gets or sets the currently selected sidebar item
        /// </summary>
        public SidebarItem SelectedItem
        {
            get
            {
                return this.selectedItem;
            }
            set
            {
                if (this.selectedItem != value)
                    SetSelectedItem(value);
            }
        }

        readonly IDictionary<SidebarCategory, SidebarItem> previousSelectedCategorySubItem =
            new Dictionary<SidebarCategory, SidebarItem>();

        private readonly Dictionary<string, DeviceSidebarCategory> deviceSidebarCategoryDictionary =
            new Dictionary<string, DeviceSidebarCategory>();

        public DeviceListSidebarCategory()
            : base(ContractName, Strings.IDS_PLUGIN_DLNA_SIDEBARITEM_TITLE, string.Empty, MainViewMode.Undefined)
        {
            DeviceManager.Instance.DeviceChanged += new EventHandler<DeviceChangedEventArgs>(deviceManager_DeviceChanged);

            CategoryChanged += SidebarCategory_CategoryChanged;
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private void SidebarCategory_CategoryChanged(object sender, CategoryItemChangedEventArgs e)
        {
            SidebarCategory category = sender as SidebarCategory;
            if (category == null)
                return;

            if (e.ItemToSelect != null)
            {
                this.SelectedItem = e.ItemToSelect;
            }
            else
            {
                if (category.IsExpanded == false)
                {
                    if (this.SelectedItem != null)
                        this.SelectedItem.IsSelected = true;
                    return;
                }

                if (category.IsFirstExpanded ||
                    !previousSelectedCategorySubItem.Any(
                        item => item.Key == category && item.Value != null && item.Value.IsEnabled))
                {
                    // first expand or previous selected item is not found or is not enabled.
                    // try to expand, and select the first sub item of the given category.
                    if (string.Equals(category.CurrentCategoryId, UPnPViewModes.UPnPDeviceItem,
                                      StringComparison.Ordinal))
                    {
                        SidebarItem item =
                            SidebarCategory.GetDescendants(category.Items).Where(descendant => descendant.IsEnabled).FirstOrDefault();
                        if (item != null)
                        {
                            this.MainView.TrySelectView(item.ViewMode, item);
                        }

                        this.SelectedItem = item;
                    }
                }
                else
                {
                    // previously selected item has previous selected sub item in this category.
                    // try to activate and select it.
                    SidebarItem item = previousSelectedCategorySubItem.Where(
                        entry => entry.Key == category && entry.Value != null && entry.Value.IsEnabled).First().Value;
                    if (item != null)
                        item.IsSelected = true;
                    this.SelectedItem = item;
                }
            }
        }

        private void SetSelectedItem(SidebarItem newItem)
        {            
            try
            {
                if (Interlocked.Increment(ref this.selectedItemRecursionCounter) != 1)
                    return;

                if (this.selectedItem != null)
                {
                    this.selectedItem.IsActiveItem = false;
                    this.selectedItem.IsOpenedContextMenu = false;
                    this.selectedItem.IsSelected = false;
                    this.selectedItem.IsHoldSelected = false;
                    
                    if(this.selectedItem.Parent != null)
                        this.selectedItem.Parent.IsCategorySelected = false;
                }

                this.selectedItem = newItem;

                if (this.selectedItem != null)
                {
                    this.selectedItem.IsActiveItem = true;
                    this.selectedItem.IsSelected = true;
                    this.selectedItem.IsHoldSelected = true;

                    SidebarCategory category = this.selectedItem.Parent;
                    if (category != null)
                    {
                        category.IsCategorySelected = true;
                        category.IsFirstExpanded = false;
                        category.IsExpanded = true;
                    }

                    // select the mainview
                    if (!string.Equals(this.selectedItem.ViewMode, MainViewMode.Undefined, StringComparison.Ordinal))
                    {
                        if (this.MainView.CurrentViewModel == null ||
                            this.MainView.CurrentViewModel.ItemContext == null ||
                            !this.MainView.CurrentViewModel.ItemContext.Equals(this.selectedItem.ItemContext)
                            )
                        {
                            SelectView(this.selectedItem.ViewMode, this.selectedItem.ItemContext);
                        }
                    }


                    if (category != null)
                    {
                        if (!previousSelectedCategorySubItem.Any(item => item.Key == this.selectedItem.Parent))
                            previousSelectedCategorySubItem.Add(
                                new KeyValuePair<SidebarCategory, SidebarItem>(this.selectedItem.Parent, this.selectedItem));
                        else
                            previousSelectedCategorySubItem[this.selectedItem.Parent] = this.selectedItem;
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref this.selectedItemRecursionCounter);
            }
        }

        private void SelectView(string viewMode, object itemContext)
        {
            GuidedWorkflow workflow = null;
            string[] remainingViews = null;
            if (MainView.CurrentViewModel != null)
            {
                workflow = MainView.CurrentViewModel.GuidedWorkflow;
                if (workflow != null)
                {
                    remainingViews = workflow.AssociatedViews.SkipWhile(view => view != MainView.ViewMode).SkipWhile(
                        view => view != viewMode).ToArray();
                }
            }

            bool changed = this.MainView.TrySelectView(viewMode, itemContext);
            if (changed && workflow != null && remainingViews != null && remainingViews.Any())
            {
                MainView.CurrentViewModel.ContinueGuidedWorkflow(workflow.Key, remainingViews);
            }
        }

        public void AddDeviceSidebarCategory(DeviceItem deviceItem)
        {
            if (deviceItem == null)
                return;

            string uri = deviceItem.DeviceUri.AbsoluteUri;

            DeviceSidebarCategory mediaSidebarCategory;
            deviceSidebarCategoryDictionary.TryGetValue(uri, out mediaSidebarCategory);
            if (mediaSidebarCategory != null)
                return;

            var deviceItemViewModel = new DeviceItemViewModel(deviceItem);

            var deviceSidebarCategory = new DeviceSidebarCategory(deviceItem.Name,
                                                                  IconHelper.DLNA16, MainViewMode.Undefined,
                                                                  deviceItemViewModel);
            CustomItems.Add(deviceSidebarCategory);

            if (!deviceSidebarCategoryDictionary.ContainsKey(uri))
                deviceSidebarCategoryDictionary.Add(uri, deviceSidebarCategory);
        }

        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId="isSelectMusicBrowsing")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId="isSideitemSelected")]
        private void RemoveDeviceSidebarCategory(string deviceUri)
        {
            DeviceSidebarCategory mediaSidebarCategory;
            if (deviceSidebarCategoryDictionary.TryGetValue(deviceUri, out mediaSidebarCategory))
            {
                if (mediaSidebarCategory != null)
                {
                    SidebarItem selectedSideBarItem =
                        mediaSidebarCategory.Items.FirstOrDefault(item => item.IsSelected);

                    if (selectedSideBarItem != null)
                    {
                        var deviceContentItem = selectedSideBarItem as DeviceContentSidebarItem;
                        if (deviceContentItem != null)
                        {
                            IEnumerable<MediaKind> mediaKinds = deviceContentItem.MediaKinds;
                            bool isSelectMusicBrowsing = mediaKinds.Contains(MediaKind.Track);
                        }
                    }
                    
                    bool isSideitemSelected = mediaSidebarCategory.IsSelected || selectedSideBarItem != null;
                    CustomItems.Remove(mediaSidebarCategory);
                }
                deviceSidebarCategoryDictionary.Remove(deviceUri);
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        void deviceManager_DeviceChanged(object sender, DeviceChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate()
               {
                   DeviceItem deviceItem = DeviceManager.Instance.GetConnectedDevice(e.DeviceUri);
                   if (deviceItem == null || deviceItem.DeviceType != DeviceType.MediaRenderer)
                       return;

                   switch (e.DeviceState)
                   {
                       case DeviceConnectorLib.NMDevS_EVENT_TYPE.NMDevS_DEVICE_ADDED:
                           {
                               AddDeviceSidebarCategory(deviceItem);
                           }
                           break;

                       case DeviceConnectorLib.NMDevS_EVENT_TYPE.NMDevS_IP_CHANGED:
                           {
                               AddDeviceSidebarCategory(deviceItem);
                           }
                           break;
                       case DeviceConnectorLib.NMDevS_EVENT_TYPE.NMDevS_DEVICE_UPDATE_COMPLETE:
                           break;
                       case DeviceConnectorLib.NMDevS_EVENT_TYPE.NMDevS_DEVICE_REMOVED:
                           {
                               RemoveDeviceSidebarCategory(e.DeviceUri.AbsoluteUri);
                           }
                           break;
                   }
               }));
        }

        public override string AutomationId
        {
            get { return ContractName; }
        }

        public override bool IsCategory
        {
            get { return true; }
        }
    }
}
