/*
 * Creates the DLNA play-to plugin, or returns null when the data provider or the media server is
 * null.
 */
using NMMediaServerLib;
using Elnolin.Plugins.DLNA.Data;

namespace MediaController.PlayTo.DLNA
{
    public static class DLNAPlayToPluginFactory
    {
        public static IPlayToPlugin CreateDLNAPlayToPlugin(UPnPDataProvider dataProvider, INMMediaServer mediaServer)
        {
            return DLNAPlayToControllerPlugin.CreateDLNAPlayToControllerPlugin(dataProvider, mediaServer);
        }
    }
}
