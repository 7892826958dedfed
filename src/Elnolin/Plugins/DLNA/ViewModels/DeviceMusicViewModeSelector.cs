/*
 * Exports a view mode selector with order value 1 under the device music browsing view mode. It
 * always offers an enabled browse entry that leads to the device music class view mode, and it
 * supplies no item context of its own.
 */
namespace Elnolin.Plugins.DLNA.ViewModels
{
    using Elnolin.Plugins.DLNA.Resources;
    using Olymp.Sdk.Attributes;
    using Olymp.Sdk.Composition;

    [ExportViewModeSelector("UPnPViewModes.UPnPDeviceMusicBrowsing", 1d)]
    public class DeviceMusicViewModeSelector : IViewModeSelector
    {
        #region IViewModeSelector Members

        public string Title
        {
            get { return Strings.IDS_PLUGIN_DLNA_BROWSE; }
        }

        public object ViewMode
        {
            get { return "UPnPViewModes.UPnPDeviceMusicClass"; }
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
