/*
 * Drives the device-info view that MEF exports under UPnPViewModes.DeviceInfo, browsing the device
 * media library with the sidebar shown. It takes the core settings lazily from the composition
 * container and re-raises their HideOfflineFiles change as its own property change, so bindings to
 * HideOfflineFiles refresh.
 */
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using Elnolin.Plugins.DLNA.Helper;
using Elnolin.Plugins.DLNA.Resources;
using Olymp.Sdk;
using Olymp.Sdk.Attributes;
using Olymp.Sdk.ViewModels;
using Ellemex.Framework.MediaLibrary;
using Ellemex.MediaLibrary;
using System.ComponentModel;
using System;

namespace Elnolin.Plugins.DLNA.ViewModels
{
    /// <summary>
    /// Represents the upnp ViewModel
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
    [Export]
    [ExportViewModel(UPnPViewModes.DeviceInfo)]
    public class UPnPViewModel : MainViewModelBase
    {
        /// <summary>
        /// The lazy export is requested when the field is initialized; its Value is first resolved
        /// in the constructor to attach the change handler.
        /// </summary>
        private readonly Lazy<ICoreSettings> lazyCoreSettings = CompositionHelper.Default.Container.GetExport<ICoreSettings>();

        public UPnPViewModel()
        {
            this.lazyCoreSettings.Value.PropertyChanged += Value_PropertyChanged;
        }

        private void Value_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only HideOfflineFiles is forwarded, under the same name, matching the
            // HideOfflineFiles property that reads through to the settings.
            if (e.PropertyName == "HideOfflineFiles")
            {
                this.ReportPropertyChanged(e.PropertyName);
            }
        }

        public override string Title
        {
            get { return Strings.IDS_PLUGIN_DLNA_SIDEBARITEM_TITLE; }
        }

        protected override LibraryAdapter LibraryAdapter
        {
            get { return MediaLibraries.DeviceLibrary; }
        }

        public override bool IsSidebarVisible
        {
            get { return true; }
        }

        public override bool IsBrowsingView
        {
            get { return true; }
        }

        public ICoreSettings Settings
        {
            get { return this.lazyCoreSettings.Value; }
        }

        public bool HideOfflineFiles
        {
            get { return this.lazyCoreSettings.Value.HideOfflineFiles; }
        }
    }
}
