/*
 * Holds the WPF pack URI of a 16-pixel DLNA icon resource.
 */
namespace Elnolin.Plugins.DLNA.Helper
{
    internal static class IconHelper
    {
        internal static string DLNA16 = "pack://application:,,,/DLNA;Component/Resources/Icons/icon_dlna_16.png";
    }
}
