using Olymp.Sdk.Helper;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// An enum that takes care of representing the user's folder selection
    /// </summary>
    public enum FolderStructure
    {
        /// <summary>
        /// The "classic" folder structure.
        /// 
        /// Enum value is "0".
        /// </summary>
        [LocalizableDescription("IDS_PLUGIN_DLNA_ENUM_FOLDERSTRUCTURE_CLASSIC")]
        Classic = 0,

        /// <summary>
        /// The "application" based folder structure.
        /// 
        /// Enum value is "1".
        /// </summary>
        [LocalizableDescription("IDS_PLUGIN_DLNA_ENUM_FOLDERSTRUCTURE_APPLICATION")]
        Application = 1
    }
}
