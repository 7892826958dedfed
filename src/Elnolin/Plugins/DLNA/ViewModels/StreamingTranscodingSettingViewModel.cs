/*
 * Edits the transcode type and resolution stored in the plugin's settings. Load fills an
 * enum-based collection view for the type, maps the stored resolution to an integer of 0, 50 or
 * 100, and raises change notifications. ApplyCommand maps both values back and saves only if at
 * least one setting differs from what is stored. Load must run before Apply, because Apply reads
 * the current item of TranscodeTypeView.
 */
namespace Elnolin.Plugins.DLNA.ViewModels
{
    using Ellemex.Library.Extensions;
    using Elnolin.Plugins.DLNA.Properties;
    using Olymp.Sdk.Attributes;
    using Olymp.Sdk.ViewModels;
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using Ellemex.Library;
    using Elnolin.Plugins.DLNA.Resources;

    [Export]
    [ExportViewModel(ContractName)]
    public class StreamingTranscodingSettingViewModel : ViewModelBase
    {
        public const string ContractName = "UPnP.StreamingTranscodingSettingViewModel";

        #region Methods

        /// <summary>
        /// Load user settings.
        /// </summary>
        public void Load()
        {
            // A new view is created on each Load, so any selection made earlier is replaced by the
            // stored setting.
            this.TranscodeTypeView = typeof(TranscodeType).CreateViewFromEnum();
            this.TranscodeTypeView.MoveCurrentToItemOrFirst(Elnolin.Plugins.DLNA.Properties.Settings.Default.TranscodeType);
            // 50 is the starting value, so a stored resolution outside the three cases shows as
            // the middle value.
            this.TranscodeResolution = 50;
            switch (Elnolin.Plugins.DLNA.Properties.Settings.Default.TranscodeResolution)
            {
                case DLNA.ViewModels.TranscodeResolution.Performance:
                    TranscodeResolution = 0;
                    break;
                case DLNA.ViewModels.TranscodeResolution.Middle:
                    TranscodeResolution = 50;
                    break;
                case DLNA.ViewModels.TranscodeResolution.Quality:
                    TranscodeResolution = 100;
                    break;
                default:
                    break;
            }
            
            // Both properties are auto-properties with no notification of their own, so Load
            // raises the events itself after setting them.
            this.ReportPropertyChanged("TranscodeTypeView");
            this.ReportPropertyChanged("TranscodeResolution");
        }

        private static void SetIfChanged<T>(Action<T> propertySetterAction, T oldValue, T newValue, ref bool isChanged)
        {
            // Calls Equals on the new value, so newValue must not be null for reference types. The
            // setter runs, and isChanged becomes true, only when the values differ; isChanged is
            // never reset here, so results accumulate across calls.
            if (newValue.Equals(oldValue) == false)
            {
                propertySetterAction.Invoke(newValue);
                isChanged = true;
            }
        }

        #endregion Methods

        #region Command

        #region Apply

        /// <summary>
        /// Gets the command which updates settings.
        /// </summary>
        public System.Windows.Input.ICommand ApplyCommand
        {
            get
            {
                return new GenericCommand()
                {
                    CanExecuteCallback = a => true,
                    ExecuteCallback = a =>
                    {
                        bool isChanged = false;
                        var dlnaSettings = Elnolin.Plugins.DLNA.Properties.Settings.Default;
                        // CurrentItem is cast to TranscodeType, which requires that Load has
                        // already positioned the view on an item.
                        SetIfChanged(k => dlnaSettings.TranscodeType = k, dlnaSettings.TranscodeType, (TranscodeType)this.TranscodeTypeView.CurrentItem, ref isChanged);

                        DLNA.ViewModels.TranscodeResolution resolution = DLNA.ViewModels.TranscodeResolution.Middle;
                        // Values other than 0, 50 and 100 fall back to Middle; for example, 75
                        // saves Middle and 100 saves Quality.
                        switch (this.TranscodeResolution)
                        {
                            case 0:
                                resolution = DLNA.ViewModels.TranscodeResolution.Performance;
                                break;
                            case 50:
                                resolution = DLNA.ViewModels.TranscodeResolution.Middle;
                                break;
                            case 100:
                                resolution = DLNA.ViewModels.TranscodeResolution.Quality;
                                break;
                            default:
                                resolution = DLNA.ViewModels.TranscodeResolution.Middle;
                                break;
                        }
                        SetIfChanged(k => dlnaSettings.TranscodeResolution = k, dlnaSettings.TranscodeResolution, resolution, ref isChanged);

                        // Save runs only when a setting changed, so applying unchanged values
                        // writes nothing.
                        if (isChanged)
                        {
                            Elnolin.Plugins.DLNA.Properties.Settings.Default.Save();
                        }
                    }
                };
            }
        }

        #endregion

        #endregion Command

        public System.ComponentModel.ICollectionView TranscodeTypeView {get; set;} 

        /// <summary>
        /// Holds 0, 50 or 100 after Load; Apply maps these back to Performance, Middle and Quality.
        /// </summary>
        public int TranscodeResolution { get; set; }
    }
}
