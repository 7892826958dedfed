namespace Elnolin.Plugins.DLNA.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public override void Save() {
    			Ellemex.Framework.MediaLibrary.Helper.UserConfigThreadWithDispatcher.Instance.Invoke(() =>
            {
                try
                {
                    base.Save();
                }
                catch (System.Exception ex)
                {
                    Ellemex.Framework.MediaLibrary.Helper.MHStackTrace.Instance.Trace(ex);
                }
            });
        }
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool EnableUPnP {
            get {
                return ((bool)(this["EnableUPnP"]));
            }
            set {
                this["EnableUPnP"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool IsMusicSelected {
            get {
                return ((bool)(this["IsMusicSelected"]));
            }
            set {
                this["IsMusicSelected"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool IsPhotoSelected {
            get {
                return ((bool)(this["IsPhotoSelected"]));
            }
            set {
                this["IsPhotoSelected"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Nero MediaHome")]
        public string ServerName {
            get {
                return ((string)(this["ServerName"]));
            }
            set {
                this["ServerName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DeviceImageVideoClassViewModel_MediaItemGroupingMode {
            get {
                return ((string)(this["DeviceImageVideoClassViewModel_MediaItemGroupingMode"]));
            }
            set {
                this["DeviceImageVideoClassViewModel_MediaItemGroupingMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DeviceMusicClassViewModel_MediaItemGroupingMode {
            get {
                return ((string)(this["DeviceMusicClassViewModel_MediaItemGroupingMode"]));
            }
            set {
                this["DeviceMusicClassViewModel_MediaItemGroupingMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection HiddenMacAddresses {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["HiddenMacAddresses"]));
            }
            set {
                this["HiddenMacAddresses"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection MacAddressesToIpAddressAndHostName {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["MacAddressesToIpAddressAndHostName"]));
            }
            set {
                this["MacAddressesToIpAddressAndHostName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TempFolder {
            get {
                return ((string)(this["TempFolder"]));
            }
            set {
                this["TempFolder"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Middle")]
        public global::Elnolin.Plugins.DLNA.ViewModels.TranscodeResolution TranscodeResolution {
            get {
                return ((global::Elnolin.Plugins.DLNA.ViewModels.TranscodeResolution)(this["TranscodeResolution"]));
            }
            set {
                this["TranscodeResolution"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Auto")]
        public global::Elnolin.Plugins.DLNA.ViewModels.TranscodeType TranscodeType {
            get {
                return ((global::Elnolin.Plugins.DLNA.ViewModels.TranscodeType)(this["TranscodeType"]));
            }
            set {
                this["TranscodeType"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool SettingsUpgraded {
            get {
                return ((bool)(this["SettingsUpgraded"]));
            }
            set {
                this["SettingsUpgraded"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool IsVideoSelected {
            get {
                return ((bool)(this["IsVideoSelected"]));
            }
            set {
                this["IsVideoSelected"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool IsMoviesSelected {
            get {
                return ((bool)(this["IsMoviesSelected"]));
            }
            set {
                this["IsMoviesSelected"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool IsTVShowsSelected {
            get {
                return ((bool)(this["IsTVShowsSelected"]));
            }
            set {
                this["IsTVShowsSelected"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IsSupportChromecast {
            get {
                return ((bool)(this["IsSupportChromecast"]));
            }
            set {
                this["IsSupportChromecast"] = value;
            }
        }
    }
}
