/*
 * Stores two user-scoped booleans through ApplicationSettingsBase, read and written by name via
 * the base indexer; EnableServer defaults to true and AutorunAfterStartup to false.
 */
using System.Configuration;

namespace Elnolin.Plugins.DLNA.Plugin.Properties
{
    /// <summary>
    /// The plug-in's own switches: whether the media server runs, and whether it starts with
    /// Windows.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One shared instance, wrapped by Synchronized so that its members can be used from
        /// several threads.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool EnableServer
        {
            // The indexer key must match the property name, because the base class stores and
            // loads the value under that name.
            get { return (bool)this["EnableServer"]; }
            set { this["EnableServer"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AutorunAfterStartup
        {
            get { return (bool)this["AutorunAfterStartup"]; }
            set { this["AutorunAfterStartup"] = value; }
        }
    }
}
