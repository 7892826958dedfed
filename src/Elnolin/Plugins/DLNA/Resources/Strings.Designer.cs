#define CODE_ANALYSIS

namespace Elnolin.Plugins.DLNA.Resources {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal static class Strings {
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_TITLE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_TITLE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_ENABLE_UPNP {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_ENABLE_UPNP");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_KWIK_SERVER {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_KWIK_SERVER");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_KWIK_SERVER_SETTINGS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_KWIK_SERVER_SETTINGS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_ENABLE_SERVER {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_ENABLE_SERVER");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_AUTORUN_AFTER_WINDOW_STARTUP {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_AUTORUN_AFTER_WINDOW_STARTUP");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_NAME {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_NAME");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_SHARE_TYPE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_SHARE_TYPE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_PHOTOANDVIDEO {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_PHOTOANDVIDEO");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_MUSIC {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_MUSIC");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_TRANSCODING {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_TRANSCODING");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_TRANSCODE_PHOTOS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_TRANSCODE_PHOTOS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_TRANSCODE_MUSIC {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_TRANSCODE_MUSIC");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_TRANSCODE_VIDEOS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_TRANSCODE_VIDEOS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_ACCESSCONTROL {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_ACCESSCONTROL");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_ACCESSCONTROL_ALLOWNEW {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_ACCESSCONTROL_ALLOWNEW");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_PORT {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_PORT");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_PORT_OPTION_RANDOM {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_PORT_OPTION_RANDOM");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_PORT_OPTION_FIXED {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_PORT_OPTION_FIXED");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_UNNAMED_DEVICE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_UNNAMED_DEVICE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_SLIDESHOW_STREAMING_QUALITY {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_SLIDESHOW_STREAMING_QUALITY");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_CONVERT {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_CONVERT");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_CONVERT_PHOTO {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_CONVERT_PHOTO");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_CONVERT_MUSIC {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_CONVERT_MUSIC");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_CONVERT_VIDEO {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_CONVERT_VIDEO");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_CONVERTTYPE_AUTODETECT {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_CONVERTTYPE_AUTODETECT");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_CONVERTTYPE_CONVERT {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_CONVERTTYPE_CONVERT");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_OPT_CONVERTTYPE_ORIGINALFILE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_OPT_CONVERTTYPE_ORIGINALFILE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_ENUM_SLIDESHOWSTREAMINGQUALITY_AUTOMATIC {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_ENUM_SLIDESHOWSTREAMINGQUALITY_AUTOMATIC");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_ENUM_SLIDESHOWSTREAMINGQUALITY_SD {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_ENUM_SLIDESHOWSTREAMINGQUALITY_SD");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_ENUM_SLIDESHOWSTREAMINGQUALITY_HDREADY {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_ENUM_SLIDESHOWSTREAMINGQUALITY_HDREADY");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_ENUM_SLIDESHOWSTREAMINGQUALITY_HD {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_ENUM_SLIDESHOWSTREAMINGQUALITY_HD");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_ENUM_PHOTOTRANSCODINGRESOLUTION_FULLHD {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_ENUM_PHOTOTRANSCODINGRESOLUTION_FULLHD");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_ENUM_PHOTOTRANSCODINGRESOLUTION_ULTRAHD {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_ENUM_PHOTOTRANSCODINGRESOLUTION_ULTRAHD");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_ENUM_VIDEOTRANSCODINGTYPE_TV {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_ENUM_VIDEOTRANSCODINGTYPE_TV");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_ENUM_VIDEOTRANSCODINGTYPE_APPLEDEVICE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_ENUM_VIDEOTRANSCODINGTYPE_APPLEDEVICE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_ENUM_VIDEOTRANSCODINGTYPE_ANDROIDDEVICE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_ENUM_VIDEOTRANSCODINGTYPE_ANDROIDDEVICE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_PHOTOS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_PHOTOS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_VIDEOS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_VIDEOS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SIDEBARITEM_TITLE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SIDEBARITEM_TITLE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SIDEBARITEM_PHOTOANDVIDEO {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SIDEBARITEM_PHOTOANDVIDEO");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SIDEBARITEM_MUSIC {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SIDEBARITEM_MUSIC");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_BROWSE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_BROWSE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_DEVICEEJECT_WARNING_CONTENT {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_DEVICEEJECT_WARNING_CONTENT");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_MAIN_VIEW_TITLE_DEVICES {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_MAIN_VIEW_TITLE_DEVICES");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_MAIN_VIEW_TITLE_MUSIC {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_MAIN_VIEW_TITLE_MUSIC");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_MAIN_VIEW_TITLE_PICTURES {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_MAIN_VIEW_TITLE_PICTURES");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_MAIN_VIEW_TITLE_VIDEOS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_MAIN_VIEW_TITLE_VIDEOS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_UNKNOWN_ALBUM {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_UNKNOWN_ALBUM");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_UNKNOWN_ARTIST {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_UNKNOWN_ARTIST");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_UNKNOWN_GENRE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_UNKNOWN_GENRE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_UNKNOWN_TITLE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_UNKNOWN_TITLE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PHOTOS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PHOTOS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_VIDEOS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_VIDEOS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_MOVIES {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_MOVIES");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TVSHOWS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TVSHOWS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PHOTOSANDVIDEOS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PHOTOSANDVIDEOS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALLPHOTOSANDVIDEOS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALLPHOTOSANDVIDEOS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TIMELINE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TIMELINE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_YEAR {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_YEAR");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_FACES {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_FACES");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PLACES {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PLACES");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_MARKED {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_MARKED");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RATED {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RATED");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_SELECTION {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_SELECTION");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ONESTAR {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ONESTAR");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TWOSTAR {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TWOSTAR");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_THREESTAR {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_THREESTAR");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_FOURSTAR {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_FOURSTAR");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_FIVESTAR {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_FIVESTAR");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYADDED {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYADDED");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYMODIFIED {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYMODIFIED");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYVIEWED {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYVIEWED");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_LATELYRELEASED {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_LATELYRELEASED");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_SMARTALBUMS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_SMARTALBUMS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALBUMS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALBUMS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_WATCHLIST {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_WATCHLIST");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PERSONGROUP {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PERSONGROUP");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_MUSIC {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_MUSIC");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALLMUSIC {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALLMUSIC");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ARTISTS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ARTISTS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_GENRES {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_GENRES");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TITLES {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_TITLES");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYPLAYED {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_RECENTLYPLAYED");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_SMARTPLAYLISTS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_SMARTPLAYLISTS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PLAYLISTS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_PLAYLISTS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ITUNESPLAYLISTS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ITUNESPLAYLISTS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_SLIDESHOWS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_SLIDESHOWS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_WMPPLAYLISTS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_WMPPLAYLISTS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_FOLDER {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_FOLDER");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALLMOVIES {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALLMOVIES");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALLTVSHOWS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_ALLTVSHOWS");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_MESSAGE_INVALIDPORT_TITLE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_MESSAGE_INVALIDPORT_TITLE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_MESSAGE_INVALIDPORT_TEXT1 {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_MESSAGE_INVALIDPORT_TEXT1");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_MESSAGE_INVALIDPORT_TEXT2 {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_MESSAGE_INVALIDPORT_TEXT2");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVERNAME {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVERNAME");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_PLAYTO_DIGITAL_MEDIA_RENDERERS_CATEGORY_NAME {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_PLAYTO_DIGITAL_MEDIA_RENDERERS_CATEGORY_NAME");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_RESTORE_DEVICES {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_RESTORE_DEVICES");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SLIDESHOW {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SLIDESHOW");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_TEMPORARY_FILES_PATH {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_TEMPORARY_FILES_PATH");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_NOT_ENOUGH_SPACE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_NOT_ENOUGH_SPACE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SEGMENT_NOT_ENOUGH_SPACE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SEGMENT_NOT_ENOUGH_SPACE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_TRANCODE_AUTO {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_TRANCODE_AUTO");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_TRANCODE_ON {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_TRANCODE_ON");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_TRANCODE_OFF {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_TRANCODE_OFF");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_TRANCODE_PERFORMANCE {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_TRANCODE_PERFORMANCE");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_TRANCODE_QUALITY {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_TRANCODE_QUALITY");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SUPPORT_CHROMECAST {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SUPPORT_CHROMECAST");
            }
        }
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public static string IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_AITAGS {
            get {
                return Olymp.Sdk.Resources.StringLoader.LoadString("IDS_PLUGIN_DLNA_SERVER_FOLDER_DMS_AITAGS");
            }
        }
    }
}
