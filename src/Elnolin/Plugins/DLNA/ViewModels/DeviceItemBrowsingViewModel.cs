/*
 * Main view model exported under the device item view mode, showing a browsed device through the
 * device library adapter with a device info content view. Its title and DeviceName are read from
 * the DeviceItemViewModel held as item context, falling back to a fixed text when there is no
 * device. The instance commands set TextShow to a caption for the chosen section and raise change
 * notifications for bound views. A static command opens the option dialog through the main view
 * model in the container.
 */
namespace Elnolin.Plugins.DLNA.ViewModels
{
    using Ellemex.Library;
    using Ellemex.Library.Helper;
    using Olymp.Sdk;
    using Olymp.Sdk.Attributes;
    using Olymp.Sdk.Dialogs;
    using Olymp.Sdk.ViewModels;
    using System.ComponentModel.Composition;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Represents a class for handling browsing content of UPnPDevice in DIA Content View.
    /// </summary>
    [Export]
    [ExportViewModel("UPnPViewModes.UPnPDeviceItem")]
    public class DeviceItemBrowsingViewModel : MainViewModelBase
    {
        #region Fields

        /// <summary>
        /// Only written by the DeviceName setter; the getter always reads through
        /// CurrentDeviceItemViewModel instead.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        string deviceName;

        string textShow = string.Empty;

        #endregion

        #region Constructors

        public DeviceItemBrowsingViewModel()
        {
            ContentViewMode = "UPnPViewModes.DeviceInfo";
        }

        #endregion

        #region OpenOptionDialog

        /// <summary>
        /// Each read builds a new command instance whose execution is always allowed.
        /// </summary>
        public static System.Windows.Input.ICommand OpenOptionDialogCommand
        {
            get
            {
                return new GenericCommand
                {
                    CanExecuteCallback = (a) => { return true; },
                    ExecuteCallback = (a) => { OpenOptionDialog(); }
                };
            }
        }

        private static void OpenOptionDialog()
        {
            // GetExportedValue needs exactly one IMainViewModel export in the container; otherwise
            // the container throws.
            CompositionHelper.Default.Container.GetExportedValue<IMainViewModel>().OpenOptionDialog();
        }

        #endregion OpenOptionDialog


        public System.Windows.Input.ICommand OpenPhotoAndVideoView
        {
            get
            {
                return new GenericCommand
                {
                    CanExecuteCallback = (a) => { return true; },
                    ExecuteCallback = (a) => { TextShow = "Photo And Video"; }
                };
            }
        }

        public System.Windows.Input.ICommand OpenMusicView
        {
            get
            {
                return new GenericCommand
                {
                    CanExecuteCallback = (a) => { return true; },
                    ExecuteCallback = (a) => { TextShow = DeviceName + " - " + "Music"; }
                };
            }
        }

        #region Properties
        
        public string DeviceName
        {
            get
            {
                // Checks both the context and its Device, so either one missing yields the
                // fallback text instead of a null reference.
                if (CurrentDeviceItemViewModel == null || CurrentDeviceItemViewModel.Device == null)
                {
                    return "Null Device";
                }

                return CurrentDeviceItemViewModel.Device.Name;
            }
            // The stored value is not read back by the getter; setting it mainly raises the
            // DeviceName change notification.
            set 
            {                
                deviceName = value;
                ReportPropertyChanged("DeviceName");
            }
        }

        public string TextShow
        {
            get { return textShow; }
            set
            {
                textShow = value;
                ReportPropertyChanged("TextShow");
            }
        }

        #endregion

        protected override void OnItemContextChanged(object oldValue, object newValue)
        {
            base.OnItemContextChanged(oldValue, newValue);
            // Assigning DeviceName here raises its change notification whenever a new device
            // context arrives.
            if(CurrentDeviceItemViewModel != null)
                DeviceName = CurrentDeviceItemViewModel.Device.Name;
        }


        #region Overrides

        public DeviceItemViewModel CurrentDeviceItemViewModel
        {
            // Null whenever the item context is not a DeviceItemViewModel.
            get { return ItemContext as DeviceItemViewModel; }
        }

        public override string Title 
        {
            // The title follows DeviceName, including its fallback text.
            get { return this.DeviceName; }
        }

        public override bool IsSidebarVisible
        {
            get { return true; }
        }

        public override bool IsBrowsingView
        {
            get { return true; }
        }

        protected override Ellemex.Framework.MediaLibrary.LibraryAdapter LibraryAdapter
        {
            get { return Ellemex.MediaLibrary.MediaLibraries.DeviceLibrary; }
        }

        #endregion
    }
}
