// Stand-in for the host application's SDK (Olymp.Sdk): the composition container the host sets up,
// the host's core settings, the common settings, the string loader (it returns the id it is given) and the host's strings,
// message boxes, default thumbnails, and the helpers for licence, transcoding limits, ads and
// analytics. The licence, transcoding-limit, ad and analytics helpers are plain stand-ins: a
// feature is never allowed, transcoding is always limited, no ad is shown and nothing is collected.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Windows;
using Ellemex.License;

namespace Olymp.Sdk
{
    /// <summary>The host's MEF container; the host (or an example or test) sets Default.Container.</summary>
    public sealed class CompositionHelper
    {
        public static CompositionHelper Default { get; } = new CompositionHelper();

        public CompositionContainer Container { get; set; }

        public void SatisfyImports(object part)
        {
            Container.SatisfyImportsOnce(part);
        }
    }

    /// <summary>The host's own settings, as plug-ins read them.</summary>
    public interface ICoreSettings : INotifyPropertyChanged
    {
        /// <summary>Whether files that are not reachable are left out of the views.</summary>
        bool HideOfflineFiles { get; }
    }

    /// <summary>The host's own settings; the host's options set them.</summary>
    [Export(typeof(ICoreSettings))]
    public sealed class CoreSettings : ICoreSettings
    {
        private bool hideOfflineFiles;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool HideOfflineFiles
        {
            get
            {
                return hideOfflineFiles;
            }
            set
            {
                if (hideOfflineFiles != value)
                {
                    hideOfflineFiles = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideOfflineFiles)));
                }
            }
        }
    }
}

namespace Olymp.Sdk.Resources
{
    public static class StringLoader
    {
        public static string LoadString(string id)
        {
            return id;
        }
    }

    public static class Strings
    {
        public static string IDS_APP_TITLE => StringLoader.LoadString(nameof(IDS_APP_TITLE));
        public static string IDS_IOERROR_READ_FILEDAMAGED => StringLoader.LoadString(nameof(IDS_IOERROR_READ_FILEDAMAGED));
        public static string IDS_WARNING => StringLoader.LoadString(nameof(IDS_WARNING));
        public static string IDS_SELECTED_DIRECTORY_IS_INVALID => StringLoader.LoadString(nameof(IDS_SELECTED_DIRECTORY_IS_INVALID));
    }
}

namespace Olymp.Sdk.Properties
{
    /// <summary>Settings the host shares with its plug-ins; each keeps the value last set.</summary>
    public sealed class CommonSettings
    {
        public static CommonSettings Instance { get; } = new CommonSettings();

        public bool IsHLS { get; set; }
        public bool IsM3UPlaylist { get; set; }
        public bool IsDeleteTempFolder { get; set; }
        public bool IsDynamicGetTranscodeType { get; set; }
        public bool IsIncludeOriginalResourceWhenTranscoding { get; set; }
        public DLNADeviceType DLNACurrentDeviceType { get; set; } = DLNADeviceType.DLNA;
        public DLNAVideoTranscodeStreamType DLNAVideoTranscodeStreamType { get; set; } = DLNAVideoTranscodeStreamType.MPEG2;
        public DLNAAudioTranscodeStreamType DLNAAudioTranscodeStreamType { get; set; } = DLNAAudioTranscodeStreamType.MP3;
    }

    /// <summary>Kinds of client device. The numbered names are the ones the device detection sets.</summary>
    public enum DLNADeviceType
    {
        DLNA = 0,
        Windows8 = 1,
        XboxOne = 2,
        Xbox360 = 3,
        Chromecast = 4,
        Mobile_iOS = 5,
        Mobile_Android = 6,
        iOSPlayer = 7,
        AndroidPlayer = 8,
        SonyTV = 9,
        SonyPs4 = 10,
        PrivateTV = 11,
        PrivatePs4 = 12,
        PrivateXBox = 13,
        Type5 = 14,
        Type6 = 15,
        Type0 = XboxOne,
        Type3 = Mobile_iOS,
        Type4 = Mobile_Android,
        Type7 = DLNA,
    }

    public enum DLNAVideoTranscodeStreamType
    {
        Unknown = 0,
        MPEG2 = 1,
        AVC = 2,
        WMV = 3,
        MP4 = 4,
        Mpeg1 = 5,
        DLNA_BLURAY_VIDEO = 6,
        DLNA_2048_VIDEO = 7,
        DLNA_8192_VIDEO = 8,
        Mpeg2Std = MPEG2,
        Mpeg4Avc = AVC,
    }

    public enum DLNAAudioTranscodeStreamType
    {
        MP3 = 0,
        LPCM = 1,
        WMA = 2,
        LCAACTTS = 3,
        LCAACTTS_LOW = 4,
        MPGAINASF = 5,
        Mpeg1Layer2 = 6,
        Ac3 = 7,
        Aac3 = 8,
        AacIso = 9,
        Mpeg1Layer3 = MP3,
    }
}

namespace Olymp.Sdk.Helper
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class LocalizableDescriptionAttribute : Attribute
    {
        public LocalizableDescriptionAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    /// <summary>Licence checks: every one refuses (the feature is not allowed).</summary>
    public static class LicenseHelper
    {
        public static bool GetLimitation(LicenseLimitationId id, GetLimitation_Flag flag = GetLimitation_Flag.NONE)
        {
            return false;
        }

        public static bool GetMultipleLimitations(LicenseLimitationId[] ids, MultipleLimitationCombination_Flag combination, GetLimitation_Flag flag)
        {
            return false;
        }

        public static bool IsFeatureAvailable(LicenseLimitationId id)
        {
            return false;
        }
    }

    /// <summary>Licence check for transcoding to a profile: it always reports limited.</summary>
    public static class TranscodeLimitationCheckHelper
    {
        public static bool CheckTranscodeLicenseLimitation(string profile, List<Uri> files, bool showUserInterface)
        {
            return true;
        }
    }

    /// <summary>An ad session: no ad is shown; Monitor runs the work once.</summary>
    public sealed class AdvertisingSessionWrapper : IDisposable
    {
        private AdvertisingSessionWrapper()
        {
        }

        public static AdvertisingSessionWrapper Create()
        {
            return new AdvertisingSessionWrapper();
        }

        public AdvertisingSessionWrapper PrepareOnRetry(object retryContext = null)
        {
            return this;
        }

        public void Monitor(Action action)
        {
            action();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Usage analytics: no consent is given, so nothing is collected or sent.</summary>
    public static class GAnalyticsHelper
    {
        public static bool CanCollectData => false;

        public static void TrackEvent(string category, params string[] path)
        {
        }

        public static void TrackLevelTwoEvent(string category, string action, string label)
        {
        }
    }
}

namespace Olymp.Sdk.Dialogs
{
    /// <summary>The host's message box: the message goes to the trace output; no window is shown.</summary>
    public static class UXMessageBox
    {
        public static void Show(string message)
        {
            Trace.TraceInformation(message);
        }

        /// <summary>No one answers, so the default result is returned.</summary>
        public static MessageBoxResult Show(Window owner, string message, string caption, MessageBoxButton buttons, System.Windows.Media.Imaging.BitmapFrame icon, MessageBoxResult defaultResult)
        {
            Show(message, caption);
            return defaultResult;
        }

        /// <summary>No one answers the question, so there is no result.</summary>
        public static MessageBoxResult Show(string message, string caption, MessageBoxButton buttons, System.Windows.Media.Imaging.BitmapFrame icon)
        {
            Show(message, caption);
            return MessageBoxResult.None;
        }

        public static void Show(string message, string caption)
        {
            Trace.TraceInformation("{0}: {1}", caption, message);
        }

        public static void Show(string message, string caption, MessageBoxButton buttons, object owner, bool topmost)
        {
            Show(message, caption);
        }
    }
}

namespace Olymp.Sdk.ViewModels
{
    /// <summary>The host's default thumbnails, as resource URIs in this assembly.</summary>
    public static class ImageProvider
    {
        public static Uri DefaultThumbnailUri { get; } = new Uri("/MediaHub.Sdk;component/Images/DefaultThumbnail.png", UriKind.Relative);
        public static Uri DefaultMusicThumbnailUri { get; } = new Uri("/MediaHub.Sdk;component/Images/DefaultMusicThumbnail.png", UriKind.Relative);
        public static Uri DefaultVideoThumbnailUri { get; } = new Uri("/MediaHub.Sdk;component/Images/DefaultVideoThumbnail.png", UriKind.Relative);
        public static Uri DefaultPhotoThumbnailUri { get; } = new Uri("/MediaHub.Sdk;component/Images/DefaultPhotoThumbnail.png", UriKind.Relative);
    }
}
