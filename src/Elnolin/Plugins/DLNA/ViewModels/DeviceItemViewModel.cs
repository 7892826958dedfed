/*
 * Wraps one DeviceItem for the UI, requesting a library scan of the device at construction and
 * tracking whether a scan is running. It listens to device manager events and starts or stops
 * scans as the device is added, removed or modified. It also listens to indexing state changes and
 * works out from them whether any high-priority scanning task targets one of the device's volumes.
 * While that flag is true, the object registers itself with the shared progress view model as a
 * progress entry with fixed, indeterminate values and a cancel command. Dispose clears the flag
 * and unsubscribes both handlers.
 */
namespace Elnolin.Plugins.DLNA.ViewModels
{
    using DeviceConnectorLib;
    using Ellemex.DeviceManagerLibrary;
    using Ellemex.DeviceMonitorLib;
    using Ellemex.FileScannerLib;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts.MediaLibrary;
    using Ellemex.Library;
    using Ellemex.Library.Extensions;
    using Ellemex.Library.Helper;
    using Olymp.DeviceOperations;
    using Olymp.IndexingManager;
    using Elnolin.Plugins.DLNA.Resources;
    using Olymp.Sdk;
    using Olymp.Sdk.Attributes;
    using Olymp.Sdk.Dialogs;
    using Olymp.Sdk.ViewModels;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;

    public class DeviceItemViewModel : ViewModelBase, IDeviceItemViewModel, IProgressInfo, IDisposable
    {
        #region Constructors

        public DeviceItemViewModel(DeviceItem deviceItem)
        {
            // A null device is rejected because Name, DeviceId, DeviceUri and Description all read
            // through Device.
            if (deviceItem == null)
                throw new ArgumentNullException("deviceItem");
            this.Device = deviceItem;
            
            // These subscriptions to singleton events keep this object reachable until Dispose
            // removes them.
            DeviceManager.Instance.DeviceChanged += deviceManager_DeviceChanged;

            ((IndexingManagerBase)DeviceMediaLibraryIndexingManager.Instance).StateChanged += DeviceMediaLibrary_StateChanged;
            // The scan request is queued on the dispatcher rather than issued inside the
            // constructor.
            StartScanning();
        }
        #endregion

        #region Properties

        public string Name
        {
            get { return Device.Name; }
        }

        public string DeviceId
        {
            get { return Device.DeviceId; }
        }

        public DeviceItem Device
        {
            get;
            private set;
        }

        public Uri DeviceUri
        {
            get { return Device.DeviceUri; }
        }

        public bool HasDeviceTasksRunning
        {
            get
            {
                // Asks the task manager on every read; the result is not cached.
                return DeviceTaskManager.Instance.HasDeviceTasks(this.Device, null);
            }
        }

        #endregion

        #region IDeviceItemViewModel Members

        /// <summary>
        /// Marked volatile so that a read on any thread sees the latest write.
        /// </summary>
        private volatile bool isDeviceScanning = false;

        /// <summary>
        /// Resolved from the container once per instance, at field initialization, before the
        /// constructor body runs.
        /// </summary>
        readonly IProgressInfoViewModel progressInfoViewModel = CompositionHelper.Default.Container.GetExportedValue<IProgressInfoViewModel>();
        
        public bool IsDeviceScanning
        {
            get
            {
                return this.isDeviceScanning;
            }
            set
            {
                // Only a real change raises the notification and touches the progress list, so
                // each scan adds this entry once and removes it once.
                if (this.isDeviceScanning != value)
                {
                    this.isDeviceScanning = value;
                    ReportPropertyChanged("IsDeviceScanning");
                    // Add or remove progress information
                    if (this.isDeviceScanning)
                    {
                        this.progressInfoViewModel.Add(this);
                    }
                    else
                    {
                        this.progressInfoViewModel.Remove(this);
                    }
                   
                }
            }
        }

        public void StopScanning()
        {
            // Only asks the indexing manager to stop; IsDeviceScanning changes later, when a state
            // change no longer reports a matching task.
            DeviceMediaLibraryIndexingManager.Instance.StopScanningOnDevice(this.Device);
        }
        #endregion

        private void UpdateDeviceScanningStatus(bool isScanning)
        {
            if (isScanning != IsDeviceScanning)
            {
                IsDeviceScanning = isScanning;
            }
        }

        private void deviceManager_DeviceChanged(object sender, DeviceChangedEventArgs e)
        {
            // Events for other devices are ignored by comparing URIs; matching events are handled
            // on the dispatcher at background priority.
            if (this.DeviceUri.Equals(e.DeviceUri))
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                {
                    switch (e.DeviceState)
                    {
                        case NMDevS_EVENT_TYPE.NMDevS_EVENT_ADD:
                        case NMDevS_EVENT_TYPE.NMDevS_EVENT_INSERT:
                            StartScanning();
                            break;
                        case NMDevS_EVENT_TYPE.NMDevS_EVENT_REMOVE:
                        case NMDevS_EVENT_TYPE.NMDevS_EVENT_FORCEDREMOVE:
                            StopScanning();
                            break;
                        case NMDevS_EVENT_TYPE.NMDevS_EVENT_MODIFY:
                            // A modify event toggles the scan: a running scan is stopped,
                            // otherwise a new one is started.
                            if (this.IsDeviceScanning)
                                StopScanning();
                            else
                                StartScanning();
                            break;
                    }
                }));
            }
        }

        private void DeviceMediaLibrary_StateChanged(object sender, IndexingStateChangeEventArgs e)
        {
            CheckIfDeviceIsScanning(e.ActiveTasks);
        }

        private void StartScanning()
        {
            // Queued on this object's dispatcher at background priority, so the call returns
            // before the scan is actually requested.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                DeviceMediaLibraryIndexingManager.Instance.StartScanning(this.Device);
            }));
        }

        private void CheckIfDeviceIsScanning(IEnumerable<Task> activeTasks)
        {
            var currentDeviceVolumes = this.Device.Volumes;
            // A device with no volume list counts as not scanning. Otherwise a task counts when it
            // is a ScanningTask whose drive name equals the absolute URI of one of the device's
            // volumes and whose priority, as an integer, is at least 9. For example, a matching
            // task at priority 9 sets the flag, while one at 8 does not.
            bool hasRunningDeviceTasks = currentDeviceVolumes == null ? false :
                activeTasks.OfType<ScanningTask>()
                    .Where(task => task.Drive != null && currentDeviceVolumes.Any(volume => volume.Uri.AbsoluteUri == task.Drive.DriveName))
                    .Any(task => (int)((Task)task).Priority >= 9);

            // The result is computed on the calling thread, but the property change and the
            // progress list update are applied through BeginInvoke.
            BeginInvoke(() =>
            {
                UpdateDeviceScanningStatus(hasRunningDeviceTasks);
            });
        }

        #region Commands

        #region CancelDeviceFileScannerCommand

        public ICommand CancelDeviceFileScannerCommand
        {
            get
            {
                return new GenericCommand
                {
                    CanExecuteCallback = a => this.IsDeviceScanning,
                    ExecuteCallback = a =>
                    {
                        DeviceMediaLibraryIndexingManager.Instance.StopScanningAndRemoveDevice(this.Device);
                    }
                };
            }
        }

        #endregion CancelDeviceFileScannerCommand

        #region EjectDeviceCommand

        public ICommand EjectDeviceCommand
        {
            get
            {
                return new GenericCommand
                {
                    CanExecuteCallback = a => this.CanEjectDevice(),
                    ExecuteCallback = a => this.EjectDevice()
                };
            }
        }

        public bool CanEjectDevice()
        {
            // Ejecting is possible only when the device reports at least one volume.
            return Device.VolumeCount > 0;
        }

        public void EjectDevice()
        {
            // Defaults to Yes, so with no running device tasks the device is ejected without a
            // prompt.
            MessageBoxResult result = MessageBoxResult.Yes;
            if (this.HasDeviceTasksRunning)
            {
                BitmapFrame iconImage = BitmapFrame.Create(new Uri("pack://application:,,,/MediaHub.Sdk;Component/Resources/Icons/icon_warning_24.png", UriKind.Absolute));
                result = UXMessageBox.Show(Strings.IDS_PLUGIN_DLNA_DEVICEEJECT_WARNING_CONTENT, 
                                                    Olymp.Sdk.Resources.Strings.IDS_WARNING, 
                                                    MessageBoxButton.YesNo,
                                                    iconImage);
            }

            if (result == MessageBoxResult.Yes)
            {
                // The eject call runs on a pool thread, so the caller is not blocked while the
                // device manager ejects.
                SimpleTaskThreadPool.QueueUserWorkItem(() =>
                {
                    Trace.TraceInformation("Start waiting for ejecting device");
                    Trace.TraceInformation("Start ejecting device");
                    DeviceManager.Instance.EjectDevice(this.Device);
                });
            }
        }

        #endregion EjectDeviceCommand

        #endregion
        #region IProgressInfo Members

        public string Description
        {
            get { return Device.Name; }
        }

        /// <summary>
        /// The progress values are fixed: no text, zero total, no remaining time and an
        /// indeterminate bar; only the description and the cancel command carry data.
        /// </summary>
        public string ProgressInfo
        {
            get { return string.Empty; }
        }

        public int TotalProgress
        {
            get { return 0; }
        }

        public string ProgressDetails
        {
            get { return string.Empty; }
        }
       
        public bool HasTotalRemainTime
        {
            get { return false; }
        }

        public TimeSpan TotalRemainTime
        {
            get { return TimeSpan.Zero; }
        }

        public ICommand CancelCommand
        {
            // The progress list's cancel button runs the same command as
            // CancelDeviceFileScannerCommand.
            get { return this.CancelDeviceFileScannerCommand; }
        }

        public ICommand GoBackCommand
        {
            get { return NullCommand.Default; }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Used by ProgressBar control to binding IsIndeterminate status.")]
        public bool IsIndeterminate
        {
            get { return true; }
        }

        public string ProgressBubble
        {
            get { return string.Empty; }
        }

        public bool IsCancelButtonHidden
        {
            get { return false; }
        }

        public bool IsSuccessfullyDone { get { return false; } }

        public string ToolTip { get { return null; } }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Clearing the flag first removes this object from the progress list if it is there;
            // the disposing argument is not consulted.
            this.IsDeviceScanning = false;
            DeviceManager.Instance.DeviceChanged -= deviceManager_DeviceChanged;
            ((IndexingManagerBase)DeviceMediaLibraryIndexingManager.Instance).StateChanged -= DeviceMediaLibrary_StateChanged;
        }

        #endregion
    }
}
