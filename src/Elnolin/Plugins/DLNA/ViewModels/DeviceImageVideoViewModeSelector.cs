/*
 * Exports a view mode selector with order value 0 under the device image/video library view mode.
 * It always offers an enabled browse entry that leads to the device image/video class view mode,
 * and it supplies no item context of its own.
 */
namespace Elnolin.Plugins.DLNA.ViewModels
{
    using Elnolin.Plugins.DLNA.Resources;
    using Olymp.Sdk.Attributes;
    using Olymp.Sdk.Composition;

    [ExportViewModeSelector("UPnPViewModes.UPnPDeviceImageVideoLibrary", 0d)]
    public class DeviceImageVideoViewModeSelector : IViewModeSelector
    {
        #region IViewModeSelector Members

        public string Title
        {
            get { return Strings.IDS_PLUGIN_DLNA_BROWSE; }
        }

        public object ViewMode
        {
            get { return "UPnPViewModes.UPnPDeviceImageVideoClass"; }
        }

        public object ItemContext
        {
            get { return null; }
        }

        #endregion

        #region IOrderedExportedValue Members

        public bool IsEnabled
        {
            get { return true; }
        }

        #endregion
    }
}
