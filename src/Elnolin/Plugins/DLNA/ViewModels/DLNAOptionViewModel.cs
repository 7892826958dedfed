namespace Elnolin.Plugins.DLNA.ViewModels
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
	using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Threading;
    using Elnolin.Plugins.DLNA.Helper;
    using Olymp.Sdk;
    using Olymp.Sdk.Attributes;
    using Olymp.Sdk.Dialogs;
    using Olymp.Sdk.Helper;
	using Elnolin.Plugins.DLNA.Properties;
	using Olymp.Sdk.ViewModels;
    using MediaController.PlayTo;
	using Ellemex.Framework.MediaLibrary.Helper;
	using Ellemex.Library;
	using Ellemex.Library.Extensions;
	using Ellemex.Library.Helper;
	using Settings = Plugin.Properties.Settings;

	/// <summary>
	/// The view model for DLNA setting.
	/// </summary>
	/// <seealso cref="Olymp.Sdk.ViewModels.ViewModelBase" />
	/// <seealso cref="Olymp.Sdk.ViewModels.IOptionsDialog" />
	/// <seealso cref="MediaController.PlayTo.IDLNAOptions" />
	[Export]
    [ExportViewModel(DLNAOptionViewModel.ContractName)]
    [Export(typeof(IDLNAOptions))]
    public class DLNAOptionViewModel : ViewModelBase, IOptionsDialog, IDLNAOptions
    {
        /// <summary>
        /// The name of the contract.
        /// </summary>
        public const string ContractName = "UPnP.DLNAOptionViewModel";

        /// <summary>
        /// The lazy media server manager.
        /// </summary>
        private readonly Lazy<DLNAMediaServerManager> lazyMediaServerManager;

        /// <summary>
        /// The separator between MAC address and IP address and host in dictionary merge.
        /// </summary>
        private const char macAddressToIpAndHostSeparator = ':';

        /// <summary>
        /// The separator between MAC address and IP address and host in dictionary merge as string.
        /// </summary>
        private const string macAddressToIpAndHostSeparatorString = ":";

        /// <summary>
        /// The default port.
        /// </summary>
        internal const int DefaultPort = 45678;


        /// <summary>
        /// The collection contains all selected devices.
        /// </summary>
        private readonly ObservableCollection<DeviceViewModel> devices = new ObservableCollection<DeviceViewModel>();

        /// <summary>
        /// The grouped devices.
        /// </summary>
        private readonly ObservableCollection<DeviceViewModel> groupedDevices = new ObservableCollection<DeviceViewModel>();

        /// <summary>
        /// A value indicating whether PC sharing for DLNA and UPnP is enabled.
        /// </summary>
        private bool enableUPnP;

        /// <summary>
        /// A value indicating whether NMDlna launches automatically after Windows startup.
        /// </summary>
        private bool autorunAfterStartup;

        /// <summary>
        /// The lowest valid port number.
        /// </summary>
        private const int PortLowerBound = 1024;

        /// <summary>
        /// The largest valid port number.
        /// </summary>
        private const int PortUpperBound = 49151;

        /// <summary>
        /// The set contains the previously remove the hidden devices.
        /// </summary>
        private ISet<string> hiddenMacAddresses = new HashSet<string>();

        /// <summary>
        /// The dirty flag remembering that the user hid or unhid a device that was available before.
        /// </summary>
        private bool isHiddenMacAddressesChanged;

        /// <summary>
        /// The key is the MAC address of the device that is not part of that settings data base.
        /// The value is IP address and host name of that device.
        /// </summary>
        private Dictionary<string, string> macAddressToIpAddressAndHostName = new Dictionary<string, string>();

        /// <summary>
        /// The dirty flag remembering that the IP address and host name of at least one unknown device has changed.
        /// </summary>
        private bool isMacAddressToIpAddressAndHostNameChanged;

        /// <summary>
        /// The flag for allow new devices for sharing.
        /// </summary>
        private bool isNewDeviceAllowed = true;

        /// <summary>
        /// The view of <see cref="devices"/>.
        /// </summary>
        private ICollectionView devicesView;

        /// <summary>
        /// A value indicating whether automatically assign the HTTP port.
        /// </summary>
        private bool isAutoPort = true;

        /// <summary>
        /// A value indicating whether Chromecast is supported.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Chromecast")]
        private bool isSupportChromecast;

        /// <summary>
        /// A value indicating whether UPnP is enabled (temporarily, not after restart).
        /// </summary>
        private bool isUPnPEnabled;

        /// <summary>
        /// The history of selected temp folders.
        /// </summary>
        private ObservableCollection<string> tempFolderHistory = new ObservableCollection<string>();

        /// <summary>
        /// A value indicating whether the server is enabled.
        /// </summary>
        private bool enableServer = true;

        /// <summary>
        /// The server name.
        /// </summary>
        private string serverName = string.Empty;

        /// <summary>
        /// The port.
        /// </summary>
        private int port = DefaultPort;

        /// <summary>
        /// Indicates the server is enabled
        /// </summary>
        private bool isServerEnabled = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="DLNAOptionViewModel"/> class.
        /// </summary>
        /// <param name="lazyMediaServerManager">The lazy media server manager.</param>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used by MEF.")]
        [ImportingConstructor]
        internal DLNAOptionViewModel(Lazy<DLNAMediaServerManager> lazyMediaServerManager)
        {
            if (lazyMediaServerManager == null)
            {
                throw new ArgumentNullException(nameof(lazyMediaServerManager));
            }

            this.lazyMediaServerManager = lazyMediaServerManager;
            // The handler is attached before Revert. Setting EnableServer during loading therefore
            // already starts a server settings load, in addition to the one Revert queues.
            PropertyChanged += self_PropertyChanged;

            // When this instance is created, either via composition or DataContext, properties must be loaded.
            Revert();
        }

        /// <summary>
        /// Handles the PropertyChanged event of the self control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void self_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "EnableServer")
            {
                // LoadMediaServerSettingsAsync does nothing while the server is disabled.
                LoadMediaServerSettingsAsync();
            }
        }

        /// <summary>
        /// Update the data members from settings global state.
        /// </summary>
        /// <param name="isEnable">if set to <c>true</c> [is enable].</param>
        /// <param name="isTranscode">if set to <c>true</c> [is transcode].</param>
        public void UpdateSettings(bool isEnable, bool isTranscode)
        {
            // This updates the stored value and the bound property. Setting EnableServer also
            // starts a server settings load through the PropertyChanged handler.
            Settings.Default.EnableServer = isEnable;
			Settings.Default.Save();
			Properties.Settings.Default.Save();

			EnableServer = isEnable;
        }

        /// <summary>
        /// Gets a value indicating whether the system stream server is enabled.
        /// </summary>
        /// <returns>A value indicating whether the system stream server is enabled.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool GetDLNAStreamSetting()
        {
            bool isDLNAStreamEnabled = false;
            try
            {
                IMainViewModel mainView = CompositionHelper.Default.Container.GetExportedValue<IMainViewModel>();
                if (MainView != null)
                {
                    // A failing lookup leaves the result false, so autorun stays off.
                    isDLNAStreamEnabled = mainView.GetSystemStreamServerState;
                }
            }
            catch (Exception exception)
            {
                MHStackTrace.Instance.Trace(exception);
            }

            return isDLNAStreamEnabled;
        }

        /// <summary>
        /// Loads the properties from storage.
        /// </summary>
        private void LoadProperties()
        {
            EnableServer = Settings.Default.EnableServer;
			AutorunAfterStartup = Settings.Default.AutorunAfterStartup;
			// A missing autorun flag is taken from the system stream server state. If that state
			// is on, the flag is persisted so the two agree.
			if (AutorunAfterStartup == false)
			{
				AutorunAfterStartup = this.GetDLNAStreamSetting();
				if (AutorunAfterStartup)
				{
					Settings.Default.AutorunAfterStartup = true;
					Settings.Default.Save();
				}
			}

			EnableUPnP = Properties.Settings.Default.EnableUPnP;
			IsMusicSelected = Properties.Settings.Default.IsMusicSelected;
			IsPhotoSelected = Properties.Settings.Default.IsPhotoSelected;
			IsVideoSelected = Properties.Settings.Default.IsVideoSelected;
			IsMoviesSelected = Properties.Settings.Default.IsMoviesSelected;
			IsTVShowsSelected = Properties.Settings.Default.IsTVShowsSelected;
			ServerName = Properties.Settings.Default.ServerName;
			IsSupportChromecast = Properties.Settings.Default.IsSupportChromecast;

			IEnumerable collection = Properties.Settings.Default.HiddenMacAddresses;
            collection = collection ?? new string[0];

            // Stored MAC addresses are upper-cased so they match AccessControlId, which is always
            // upper-case. Non-string entries are skipped, and a null list counts as empty.
            hiddenMacAddresses = new HashSet<string>(collection.OfType<string>().Select(x => x.ToUpperInvariant()));
            // After a load the state matches storage, so nothing is pending for Apply.
            isHiddenMacAddressesChanged = false;

            macAddressToIpAddressAndHostName = new Dictionary<string, string>();
            if (Properties.Settings.Default.MacAddressesToIpAddressAndHostName != null)
            {
                foreach (string dictionaryEntry in Properties.Settings.Default.MacAddressesToIpAddressAndHostName)
                {
                    string macAddress = dictionaryEntry.Substring(0, dictionaryEntry.IndexOf(macAddressToIpAndHostSeparator));
                    string ipAddressAndHost = dictionaryEntry.Substring(dictionaryEntry.IndexOf(macAddressToIpAndHostSeparator) + 1);

                    // Duplicate keys overwrite each other, so the last entry for a MAC address
                    // wins.
                    this.macAddressToIpAddressAndHostName[macAddress] = ipAddressAndHost;
                }
            }
            isMacAddressToIpAddressAndHostNameChanged = false;

            string tempFolder = Properties.Settings.Default.TempFolder;
            // A stored folder that is missing or has been deleted falls back to the system temp
            // path.
            if (string.IsNullOrWhiteSpace(tempFolder) || !Directory.Exists(tempFolder))
            {
                tempFolder = Path.GetTempPath();
            }

            // The history contains each folder once.
            if (tempFolderHistory.IndexOf(tempFolder) < 0)
            {
                tempFolderHistory.Add(tempFolder);
            }

            // The loaded folder becomes the current item, and Apply reads the selected folder from
            // it.
            TempFolderHistoryView.MoveCurrentToItemOrFirst(tempFolder);

            // Requery the command only, not the options dialog itself!!!!
            CommandManager.InvalidateRequerySuggested();
        }

        #region IDLNAOptions Members

        /// <summary>
        /// Gets or sets a value indicating whether pc sharing for DLNA, UPnP is enabled.
        /// </summary>
        /// <value>
        /// The try enable pn p.
        /// </value>
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
        public bool EnableUPnP
        {
            get { return this.enableUPnP; }
            set
            {
                this.enableUPnP = value;
                ReportPropertyChanged("EnableUPnP");
            }
        }

        #endregion

        /// <summary>
        /// Gets or sets a value indicating whether pc sharing for DLNA and UPnP is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [enable server]; otherwise, <c>false</c>.
        /// </value>
        public bool EnableServer
        {
            get { return this.enableServer; }
            set
            {
                this.enableServer = value;
                ReportPropertyChanged("EnableServer");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether NMDlna launches automatically after Windows startup.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [autorun after startup]; otherwise, false.
        /// </value>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Autorun")]
        public bool AutorunAfterStartup
        {
            get
            {
                return this.autorunAfterStartup;
            }

            set
            {
                this.autorunAfterStartup = value;
                ReportPropertyChanged("AutorunAfterStartup");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating file type IsPhotoSelected is selected.
        /// </summary>
        public bool IsPhotoSelected
        {
            get
            {
                return this.isPhotoSelected;
            }

            set
            {
                this.isPhotoSelected = value;
                ReportPropertyChanged("IsPhotoSelected");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating file type IsVideoSelected is selected.
        /// </summary>
        public bool IsVideoSelected
        {
            get
            {
                return this.isVideoSelected;
            }

            set
            {
                this.isVideoSelected = value;
                ReportPropertyChanged("IsVideoSelected");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating file type IsMoviesSelected is selected.
        /// </summary>
        public bool IsMoviesSelected
        {
            get
            {
                return this.isMoviesSelected;
            }
            set
            {
                this.isMoviesSelected = value;
                ReportPropertyChanged(nameof(IsMoviesSelected));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating file type IsTVShowsSelected is selected.
        /// </summary>
        public bool IsTVShowsSelected
        {
            get
            {
                return this.isTVShowsSelected;
            }
            set
            {
                this.isTVShowsSelected = value;
                ReportPropertyChanged(nameof(IsTVShowsSelected));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating file type IsMusicSelected is selected.
        /// </summary>
        public bool IsMusicSelected
        {
            get
            {
                return this.isMusicSelected;
            }

            set
            {
                this.isMusicSelected = value;
                ReportPropertyChanged("IsMusicSelected");
            }
        }

        /// <summary>
        /// Gets a value indicating whether [show is transcode videos].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [show is transcode videos]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowIsTranscodeVideos
        {
            get
            {
                return true;
            }
        }

        private bool isPhotoSelected = true;
        private bool isVideoSelected = true;
        private bool isMoviesSelected = true;
        private bool isTVShowsSelected = true;
        private bool isMusicSelected = true;

        /// <summary>
        /// Gets of sets the server name
        /// </summary>
        /// <value></value>
        public string ServerName
        {
            get { return this.serverName; }
            set
            {
                this.serverName = value;
                ReportPropertyChanged("ServerName");
            }
        }

        /// <summary>
        /// Gets the temp folder history view.
        /// </summary>
        public ICollectionView TempFolderHistoryView
        {
            get { return CollectionViewSource.GetDefaultView(tempFolderHistory); }
        }

        /// <summary>
        /// Gets the command that browses for a folder.
        /// </summary>
        public ICommand BrowseTempFolderCommand
        {
            get
            {
                return new GenericCommand
                {
                    ExecuteCallback = a =>
                    {
                        string newPath = OptionDialog.BrowseForSelectFolder(TempFolderHistoryView.CurrentItem as string);
                        if (string.IsNullOrWhiteSpace(newPath))
                        {
                            return;
                        }

                        // Folders without read and write access are rejected, and the history
                        // stays unchanged.
                        if (FileOperations.CheckFolderReadWriteAccess(newPath) == false)
                        {
                            UXMessageBox.Show(Olymp.Sdk.Resources.Strings.IDS_SELECTED_DIRECTORY_IS_INVALID);
                            return;
                        }

                        // Removing the path and inserting it again moves an existing entry to the
                        // top instead of duplicating it.
                        this.tempFolderHistory.Remove(newPath);
                        this.tempFolderHistory.Insert(0, newPath);
                        TempFolderHistoryView.MoveCurrentToFirst();
                    }
                };
            }
        }

        /// <summary>
        /// Update the settings from advanced server settings
        /// </summary>
        /// <param name="dispatcher">The dispatcher.</param>
        /// <param name="callback">The callback.</param>
        private void LoadMediaServerSettings(Dispatcher dispatcher, Action<AdvancedMediaServerSettings> callback)
        {
            // Must not load within the UI thread, because blocking sockets are used.
            AdvancedMediaServerSettings settings = this.lazyMediaServerManager.Value.LoadFromServer();

            // The settings are read on the worker thread, and the callback is marshalled to the
            // dispatcher because it touches bound collections.
            dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    callback(settings);
                }));
        }

        /// <summary>
        /// Update the settings from advanced server settings.
        /// </summary>
        private void LoadMediaServerSettingsAsync()
        {
            if (EnableServer)
            {
                // The load runs on a pool thread, since LoadFromServer blocks on sockets.
                SimpleTaskThreadPool.QueueUserWorkItem(
                    () =>
                    {
                        LoadMediaServerSettings(Dispatcher, UpdateFrom);
                    });
            }
        }

        /// <summary>
        /// Called when the PlayTo device list changes.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="eventArgs">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void PlayToModel_PropertyChanged(object sender, PropertyChangedEventArgs eventArgs)
        {
            // Only changes to the device list trigger a reload, and only the device part is
            // refreshed.
            if (eventArgs.PropertyName == "Items")
            {
                // Must not load within the UI thread, because blocking sockets are used.
                SimpleTaskThreadPool.QueueUserWorkItem(() =>
                {
                    LoadMediaServerSettings(Dispatcher, UpdateDevicesFrom);
                });
            }
        }

        /// <summary>
        /// Update the device list from advanced server settings.
        /// </summary>
        /// <param name="settings">The advanced server settings.</param>
        private void UpdateDevicesFrom(AdvancedMediaServerSettings settings)
        {
            // PlayToModel must not be locked on the rendering thread, because it may block for 5 seconds.
            Dictionary<string, PlayToDeviceItem> deviceDictionary = PlayToModel.Instance.Items.ToDictionary(x => x.DeviceId.ToUpperInvariant());

            // Access to the rendered view must be synchronized by using the rendering thread.
            Dictionary<string, DeviceViewModel> visibleDeviceDictionary = this.devices.ToDictionary(x => x.DeviceId.ToUpperInvariant());
            Dictionary<string, AdvancedMediaServerDeviceSettings> allDevices = settings.DeviceSettings.ToDictionary(x => x.DeviceId.ToUpperInvariant());

            // Old devices are of interest only if they are hidden.
            foreach (string identifier in visibleDeviceDictionary.Keys.Except(allDevices.Keys).ToList())
            {
                // Devices the server no longer reports are dropped from the list.
                this.devices.Remove(visibleDeviceDictionary[identifier]);
                visibleDeviceDictionary.Remove(identifier);
            }

            foreach (string identifier in visibleDeviceDictionary.Keys.Intersect(allDevices.Keys).ToList())
            {
                visibleDeviceDictionary[identifier].IsHidden = this.hiddenMacAddresses.Contains(visibleDeviceDictionary[identifier].AccessControlId);
                // A hidden device is never allowed, whatever the server reported.
                visibleDeviceDictionary[identifier].IsAllowed = visibleDeviceDictionary[identifier].IsAllowed && !visibleDeviceDictionary[identifier].IsHidden;

                if (allDevices.ContainsKey(identifier))
                {
                    // A name from the live PlayTo list takes precedence over the stored name.
                    if (deviceDictionary.ContainsKey(identifier))
                    {
                        visibleDeviceDictionary[identifier].Name = deviceDictionary[identifier].Name;
                    }
                    else if (allDevices[identifier].IsOnline)
                    {
                        if (!string.IsNullOrEmpty(allDevices[identifier].IpAddress))
                        {
                            visibleDeviceDictionary[identifier].Name = string.Format(
                                CultureInfo.CurrentCulture,
                                "{0} ({1})",
                                allDevices[identifier].Name,
                                allDevices[identifier].IpAddress);
                        }
                        else
                        {
                            visibleDeviceDictionary[identifier].Name = allDevices[identifier].Name;
                        }
                    }
                    else
                    {
                        visibleDeviceDictionary[identifier].Name = allDevices[identifier].Name;
                    }

                    visibleDeviceDictionary[identifier].IsOffline = !allDevices[identifier].IsOnline;
                    // The server's allowed flag replaces the local one, but hiding still wins.
                    visibleDeviceDictionary[identifier].IsAllowed = allDevices[identifier].IsAllowed && !visibleDeviceDictionary[identifier].IsHidden;
                }
            }

            // Devices new to this view are created from the server settings, with the hidden set
            // applied before they are added.
            foreach (string newIdentifier in allDevices.Keys.Except(visibleDeviceDictionary.Keys).ToList())
            {
                OneDeviceViewModel newDeviceViewModel = new OneDeviceViewModel(allDevices[newIdentifier]);
                newDeviceViewModel.IsHidden = this.hiddenMacAddresses.Contains(newDeviceViewModel.AccessControlId);
                newDeviceViewModel.IsAllowed = newDeviceViewModel.IsAllowed && !newDeviceViewModel.IsHidden;

                if (deviceDictionary.ContainsKey(newIdentifier))
                {
                    newDeviceViewModel.Name = deviceDictionary[newIdentifier].Name;
                }

                devices.Add(newDeviceViewModel);
            }

            // Devices that share an access control identifier are shown as one composite entry.
            // The grouped list is rebuilt from scratch on every update.
            var deviceGroups = from d in devices group d by d.AccessControlId;
            groupedDevices.Clear();
            foreach (var deviceGroup in deviceGroups)
            {
                ComposedDeviceViewModel composedDeviceViewModel = new ComposedDeviceViewModel(deviceGroup);
                this.groupedDevices.Add(composedDeviceViewModel);
                string ipAddressAndHost;
                bool isFound = this.macAddressToIpAddressAndHostName.TryGetValue(composedDeviceViewModel.AccessControlId, out ipAddressAndHost);
                // Only entries that exist with a value, or that are missing entirely, are compared
                // with the fresh value.
                if (ipAddressAndHost != null || !isFound)
                {
                    string newIpAddressAndHost = (composedDeviceViewModel.IpAddress + macAddressToIpAndHostSeparatorString + composedDeviceViewModel.HostName).Trim();
                    if (newIpAddressAndHost != ipAddressAndHost)
                    {
                        // A bare ":" carries no information and is never stored, so a known value
                        // is not overwritten by an empty one.
                        if (newIpAddressAndHost != macAddressToIpAndHostSeparatorString)
                        {
                            this.macAddressToIpAddressAndHostName[composedDeviceViewModel.AccessControlId] = newIpAddressAndHost;
                            this.isMacAddressToIpAddressAndHostNameChanged = true;
                        }
                        else if (ipAddressAndHost != null && ipAddressAndHost != macAddressToIpAndHostSeparatorString)
                        {
                            composedDeviceViewModel.HostName = ipAddressAndHost.Substring(ipAddressAndHost.IndexOf(macAddressToIpAndHostSeparator) + 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set the options depending on the settings global state.
        /// </summary>
        /// <param name="settings">The settings.</param>
        private void UpdateFrom(AdvancedMediaServerSettings settings)
        {
            // The handler is removed first so that reloading never subscribes it twice. It is
            // re-added only while the server is enabled.
            PlayToModel.Instance.PropertyChanged -= PlayToModel_PropertyChanged;
            Trace.Assert(settings.IsValid);
            IsNewDeviceAllowed = settings.AllowUnknownMacAddresses;
            // A stored port outside 1024..49151 means automatic port selection. This covers the 0
            // that ApplyAdvancedSettings writes for auto mode. For example, 0 or 80 turns
            // IsAutoPort on and shows DefaultPort 45678, while 8080 is kept as a fixed port.
            IsAutoPort = settings.WebServerPort < PortLowerBound || settings.WebServerPort > PortUpperBound;
            Port = IsAutoPort ? DefaultPort : settings.WebServerPort;
            // After the assignment above, Port is already inside the range in both branches, so
            // this clamp has no effect here. It only matters if the range check or the default
            // changes.
            CoercePort();
            // Clearing here makes UpdateDevicesFrom build every device as new from the given
            // settings.
            devices.Clear();

            if (EnableServer)
            {
                UpdateDevicesFrom(settings);
                PlayToModel.Instance.PropertyChanged += PlayToModel_PropertyChanged;
            }

            // A new view is built on each update. It is sorted by Name, and its filter hides
            // entries with IsHidden set, so HideDeviceCommand only needs to call Refresh.
            ICollectionView collectionView = new CollectionViewSource { Source = groupedDevices }.View;
            collectionView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            collectionView.Filter = item =>
            {
                return !(item as DeviceViewModel).IsHidden;
            };
            DevicesView = collectionView;
        }

        /// <summary>
        /// Commit the advanced media server settings.
        /// </summary>
        private void ApplyAdvancedSettings()
        {
            // The server gets 0 as the port when auto mode is on, and UpdateFrom reads that back
            // as auto because 0 is below PortLowerBound. The two places must stay in step.
            AdvancedMediaServerSettings settings = new AdvancedMediaServerSettings
            {
                AllowUnknownMacAddresses = IsNewDeviceAllowed,
                WebServerPort = IsAutoPort ? 0 : Port
            };

            foreach (DeviceViewModel device in this.devices)
            {
                // Only devices whose allowed state differs from their stored settings are sent.
                // DeviceSettings is updated in place, so a second Apply without further changes
                // sends an empty device list.
                if (device.IsAllowed != device.DeviceSettings.IsAllowed)
                {
                    device.DeviceSettings.IsAllowed = device.IsAllowed;
                    settings.DeviceSettings.Add(device.DeviceSettings);
                }
            }

            this.lazyMediaServerManager.Value.SaveToServer(settings);
        }

        /// <summary>
        /// Gets or sets a value indicating whether new devices are allowed for sharing.
        /// </summary>
        public bool IsNewDeviceAllowed
        {
            get
            {
                return this.isNewDeviceAllowed;
            }

            set
            {
                if (this.isNewDeviceAllowed == value)
                {
                    return;
                }

                this.isNewDeviceAllowed = value;
                ReportPropertyChanged("IsNewDeviceAllowed");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether auto port selection is requested (<see cref="DefaultPort"/>).
        /// </summary>
        public bool IsAutoPort
        {
            get
            {
                return this.isAutoPort;
            }

            set
            {
                if (this.isAutoPort == value)
                {
                    return;
                }

                this.isAutoPort = value;
                ReportPropertyChanged("IsAutoPort");
            }
        }

        /// <summary>
        /// Gets or sets the HTTP port.
        /// </summary>
        public int Port
        {
            get
            {
                return this.port;
            }

            set
            {
                if (this.port == value)
                {
                    return;
                }

                this.port = value;
                ReportPropertyChanged("Port");
            }
        }

        /// <summary>
        /// Gets or sets the HTTP port.
        /// </summary>
        [PropertyDependency("Port")]
        public string PortString
        {
            get
            {
                return this.port.ToString(CultureInfo.CurrentCulture);
            }

            set
            {
                // A null value is treated as empty, so Convert throws FormatException just as for
                // non-numeric text. Port keeps its old value in that case.
                this.Port = Convert.ToInt32(value ?? string.Empty, CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Gets the hint regarding <see cref="PortString"/> constraints.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Used in XAML")]
        public string PortHint
        {
            get
            {
                // The hint uses the same bounds as IsPortValid, giving "1024-49151".
                return string.Format(CultureInfo.CurrentCulture, "{0}-{1}", PortLowerBound, PortUpperBound);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the value of <see cref="Port"/> is valid.
        /// </summary>
        [PropertyDependency("Port")]
        public bool IsPortValid
        {
            get
            {
                // The bounds are inclusive, so 1024 and 49151 are both valid.
                return PortLowerBound <= Port && Port <= PortUpperBound;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="ICollectionView"/> of <see cref="devices"/>.
        /// </summary>
        /// <value>
        /// The view.
        /// </value>
        public ICollectionView DevicesView
        {
            get
            {
                return this.devicesView;
            }

            set
            {
                if (this.devicesView == value)
                {
                    return;
                }

                this.devicesView = value;
                ReportPropertyChanged("DevicesView");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether Chromecast is supported.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is support chromecast; otherwise, <c>false</c>.
        /// </value>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Chromecast")]
        public bool IsSupportChromecast
        {
            get
            {
                return this.isSupportChromecast;
            }

            set
            {
                if (this.isSupportChromecast != value)
                {
                    this.isSupportChromecast = value;
                    ReportPropertyChanged("IsSupportChromecast");
                }
            }
        }

        /// <summary>
        /// Gets a command to restore all hidden devices.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public ICommand RestoreHiddenDevicesCommand
        {
            get
            {
                return new GenericCommand
                {
                    CanExecuteCallback = a =>
                    {
                        // The restore command is enabled only while some device is hidden.
                        // HideDeviceCommand requeries it after adding a hidden device.
                        return this.hiddenMacAddresses.Count > 0;
                    },
                    ExecuteCallback = a =>
                    {
                        // The change runs later on the dispatcher. Any exception is traced rather
                        // than thrown to the command source.
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            try
                            {
                                // Clearing the set and marking it changed means Apply will persist
                                // an empty hidden list.
                                this.hiddenMacAddresses.Clear();
                                this.isHiddenMacAddressesChanged = true;

                                foreach (DeviceViewModel device in this.devices.Where(x => x.IsHidden))
                                {
                                    device.IsHidden = false;
                                }

                                // A reload reapplies the now empty hidden set to the allowed flags
                                // and rebuilds the view.
                                LoadMediaServerSettingsAsync();
                            }
                            catch (Exception exception)
                            {
                                MHStackTrace.Instance.Trace(exception);
                            }
                        }));
                    }
                };
            }
        }

        /// <summary>
        /// Gets a command to hide device.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public ICommand HideDeviceCommand
        {
            get
            {
                return new GenericCommand
                {
                    ExecuteCallback = parameter =>
                    {
                        DeviceViewModel deviceVm = parameter as DeviceViewModel;
                        if (deviceVm == null)
                        {
                            return;
                        }

                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            try
                            {
                                deviceVm.IsHidden = true;
                                // The access control identifier is stored, so every device in the
                                // same group becomes hidden together.
                                this.hiddenMacAddresses.Add(deviceVm.AccessControlId);
                                this.isHiddenMacAddressesChanged = true;
                                CommandManager.InvalidateRequerySuggested();
                                // Refresh reapplies the view filter, so the hidden device
                                // disappears from the list.
                                DevicesView.Refresh();
                            }
                            catch (Exception exception)
                            {
                                MHStackTrace.Instance.Trace(exception);
                            }
                        }));
                    }
                };
            }
        }

        /// <summary>
        /// Implements the UI intended limitation of the <see cref="Port"/> value to the value in the clipboard.
        /// </summary>
        public void CoercePort()
        {
            // Out-of-range values are clamped to the nearest bound. For example, 80 becomes 1024
            // and 60000 becomes 49151.
            if (Port < PortLowerBound)
            {
                Port = PortLowerBound;
            }
            else if (Port > PortUpperBound)
            {
                Port = PortUpperBound;
            }
        }

        #region Incorrectly implemented via a shared interface with DLNA server in the past.

        /// <summary>
        /// Indicates that the options dialog is currently for the server.
        /// </summary>
        public bool IsServerEnabled
        {
            get
            {
                return this.isServerEnabled;
            }

            set
            {
                if (this.isServerEnabled != value)
                {
                    this.isServerEnabled = value;
                    ReportPropertyChanged("IsServerEnabled");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether UPnP is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is UPn p enabled; otherwise, <c>false</c>.
        /// </value>
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
        public bool IsUPnPEnabled
        {
            get
            {
                return this.isUPnPEnabled;
            }

            set
            {
                if (this.isUPnPEnabled != value)
                {
                    this.isUPnPEnabled = value;
                    ReportPropertyChanged("IsUPnPEnabled");
                }
            }
        }

        #endregion

        /// <summary>
        /// Gets a value indicating whether this instance is stream slideshow allowed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is stream slideshow allowed; otherwise, <c>false</c>.
        /// </value>
        public bool IsStreamSlideshowAllowed
        {
            get
            {
                return LicenseHelper.GetLimitation(Ellemex.License.LicenseLimitationId.StreamSlideshow, Ellemex.License.GetLimitation_Flag.Status);
            }
        }

		/// <summary>
		/// Gets a value indicating whether this instance movie tv show is supported.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance movie tv show is supported; otherwise, <c>false</c>.
		/// </value>
		public bool IsMovieTVShowSupported
		{
			get
			{
				return LicenseHelper.GetLimitation(Ellemex.License.LicenseLimitationId.MovieTVShow, Ellemex.License.GetLimitation_Flag.Status);
			}
		}

		/// <summary>
		/// Can apply to save.
		/// </summary>
		/// <returns><c>true</c> if the new values are valid for <see cref="Apply"/>.</returns>
		public bool CanApply()
        {
            // Only the port is validated. All other values are accepted as they are.
            return IsPortValid;
        }

        /// <summary>
        /// Apply changes to the global settings state.
        /// </summary>
        /// /// <exception cref="System.IO.IOException">Thrown when the underlaying implementation of the settings signals an error for any access.</exception>
        public void Apply()
        {
            // Device and port settings are sent to the server only while it is enabled, because
            // loading them also requires the server.
            if (EnableServer)
            {
                ApplyAdvancedSettings();
            }

            bool settingsChanged = false;

            // Two settings stores are used. Each is saved only if one of its own values changed.
            Settings pps = Settings.Default;
            SetIfChanged<bool>((k) => pps.EnableServer = k, pps.EnableServer, EnableServer, ref settingsChanged);

            bool dlnaOptionsChanged = false;

            Properties.Settings ps = Properties.Settings.Default;
            SetIfChanged<bool>((k) => ps.EnableUPnP = k, ps.EnableUPnP, EnableUPnP, ref dlnaOptionsChanged);
            SetIfChanged<bool>((k) => ps.IsMusicSelected = k, ps.IsMusicSelected, IsMusicSelected, ref dlnaOptionsChanged);
            SetIfChanged<bool>((k) => ps.IsPhotoSelected = k, ps.IsPhotoSelected, IsPhotoSelected, ref dlnaOptionsChanged);
            SetIfChanged<bool>((k) => ps.IsVideoSelected = k, ps.IsVideoSelected, IsVideoSelected, ref dlnaOptionsChanged);
            SetIfChanged<bool>((k) => ps.IsMoviesSelected = k, ps.IsMoviesSelected, IsMoviesSelected, ref dlnaOptionsChanged);
            SetIfChanged<bool>((k) => ps.IsTVShowsSelected = k, ps.IsTVShowsSelected, IsTVShowsSelected, ref dlnaOptionsChanged);
            SetIfChanged<string>((k) => ps.TempFolder = k, ps.TempFolder, TempFolderHistoryView.CurrentItem as string, ref dlnaOptionsChanged);
            SetIfChanged<bool>((k) => ps.IsSupportChromecast = k, ps.IsSupportChromecast, IsSupportChromecast, ref dlnaOptionsChanged);

            // Trimming first means a name of only spaces counts as empty and falls back to the
            // default name.
            ServerName = ServerName.Trim();
            string newServerName = string.IsNullOrEmpty(ServerName) ? "Ellemex MediaHome" : ServerName;
            SetIfChanged<string>((k) => ps.ServerName = k, ps.ServerName, newServerName, ref dlnaOptionsChanged);
            // Rendering can be process while typed
            if (string.IsNullOrEmpty(ServerName))
            {
                ServerName = "Ellemex MediaHome";
            }

            // Hidden devices are saved right away, and dlnaOptionsChanged triggers the common save
            // below as well.
            if (this.isHiddenMacAddressesChanged)
            {
                var col = new System.Collections.Specialized.StringCollection();
                col.AddRange(this.hiddenMacAddresses.ToArray());
                Properties.Settings.Default.HiddenMacAddresses = col;
                Properties.Settings.Default.Save();
                this.isHiddenMacAddressesChanged = false;
                dlnaOptionsChanged = true;
            }

            if (this.isMacAddressToIpAddressAndHostNameChanged)
            {
                if (Properties.Settings.Default.MacAddressesToIpAddressAndHostName == null)
                {
                    Properties.Settings.Default.MacAddressesToIpAddressAndHostName = new System.Collections.Specialized.StringCollection();
                }
                else
                {
                    // The whole stored list is rewritten from the dictionary, so entries removed
                    // from the dictionary disappear from storage too.
                    Properties.Settings.Default.MacAddressesToIpAddressAndHostName.Clear();
                }

                foreach (string macAddress in this.macAddressToIpAddressAndHostName.Keys)
                {
                    Properties.Settings.Default.MacAddressesToIpAddressAndHostName.Add(macAddress + macAddressToIpAndHostSeparator + this.macAddressToIpAddressAndHostName[macAddress]);
                }

                this.isMacAddressToIpAddressAndHostNameChanged = false;
                dlnaOptionsChanged = true;
            }

            IMainViewModel mainModel = CompositionHelper.Default.Container.GetExportedValue<IMainViewModel>();
            // The autorun setting is persisted only if the stream server accepts the new state.
            // Otherwise the UI goes back to the stored value.
            if (mainModel.SetStreamServerState(EnableServer, AutorunAfterStartup))
            {
                SetIfChanged<bool>((k) => pps.AutorunAfterStartup = k, pps.AutorunAfterStartup, AutorunAfterStartup, ref settingsChanged);
            }
            else
            {
                AutorunAfterStartup = pps.AutorunAfterStartup;
            }

            if (dlnaOptionsChanged)
            {
                // This can throw IOException for any problem while accessing the settings repository
                Properties.Settings.Default.Save();
            }

            if (settingsChanged)
            {
                // This can throw IOException for any problem while accessing the settings repository
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Set a property value if differing.
        /// </summary>
        /// <typeparam name="T">The property type.</typeparam>
        /// <param name="propertySetterAction">The action that implements the setter action for the property.</param>
        /// <param name="oldValue">The old value.</param>
        /// <param name="newValue">The new value.</param>
        /// <param name="isChanged">A value indicating that changed is true, unchanged does not modify this value.</param>
        private static void SetIfChanged<T>(Action<T> propertySetterAction, T oldValue, T newValue, ref bool isChanged)
        {
            // If newValue is null, this throws NullReferenceException. That can happen when the
            // temp folder view has no current item. isChanged is only ever set, never cleared, so
            // one call with a change marks the whole batch.
            if (!newValue.Equals(oldValue))
            {
                propertySetterAction(newValue);
                isChanged = true;
            }
        }

        /// <summary>
        /// Revert changes to changes before Apply.
        /// Never throw, but may contain diagnostics code.
        /// </summary>
        public void Revert()
        {
            // Local settings load synchronously. Server-side settings follow asynchronously once
            // the server is enabled.
            LoadProperties();

            if (EnableServer)
            {
                // Must not load within the UI thread, because blocking sockets are used.
                SimpleTaskThreadPool.QueueUserWorkItem(
                    () =>
                    {
                        LoadMediaServerSettings(Dispatcher, UpdateFrom);
                    });
            }
            else
            {
                // While the server is disabled, device list changes are no longer followed.
                PlayToModel.Instance.PropertyChanged -= PlayToModel_PropertyChanged;
            }
        }

        /// <summary>
        /// Base class of the viewmodel for one device or a composite of devices using one shared device setting.
        /// </summary>
        private abstract class DeviceViewModel : ViewModelBase
        {
            /// <summary>
            /// Gets or sets the name of UPnP device.
            /// </summary>
            /// <value>
            /// The name of UPnP device.
            /// </value>
            public abstract string Name
            {
                get;

                set;
            }

            /// <summary>
            /// Gets or sets the settings of the only or the first device of this view.
            /// </summary>
            /// <value>
            /// The device settings.
            /// </value>
            internal AdvancedMediaServerDeviceSettings DeviceSettings
            {
                get;
                set;
            }

            /// <summary>
            /// Gets the access control identifier of the first device.
            /// </summary>
            /// <value>
            /// The access control identifier of the first device.
            /// </value>
            public abstract string AccessControlId
            {
                get;
            }

            /// <summary>
            /// Gets the IP address of the first device.
            /// </summary>
            /// <value>
            /// The IP address. of the first device.
            /// </value>
            public abstract string IpAddress
            {
                get;
            }

            /// <summary>
            /// Gets the device identifier of the first device.
            /// </summary>
            /// <value>
            /// The device identifier of the first device.
            /// </value>
            public abstract string DeviceId
            {
                get;
            }

            /// <summary>
            /// Gets a value indicating whether all devices are offline.
            /// </summary>
            /// <value>
            ///   <c>true</c> if this instance is offline; otherwise, <c>false</c>.
            /// </value>
            public abstract bool IsOffline
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets a value indicating whether all devices are allowed.
            /// </summary>
            /// <value>
            ///   <c>true</c> if this instance is allowed; otherwise, <c>false</c>.
            /// </value>
            public abstract bool IsAllowed
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets a value indicating whether a all devices are hidden.
            /// </summary>
            /// <value>
            ///   <c>true</c> if this instance is hidden; otherwise, <c>false</c>.
            /// </value>
            public abstract bool IsHidden
            {
                get;
                set;
            }

            /// <summary>
            /// Returns a <see cref="System.String"/> that represents this instance.
            /// </summary>
            /// <returns>
            /// A <see cref="System.String"/> that represents this instance.
            /// </returns>
            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// The view model for one UPnP device.
        /// </summary>
        private class OneDeviceViewModel : DeviceViewModel
        {
            /// <summary>
            /// The name of UPnP device.
            /// </summary>
            private string name;

            /// <summary>
            /// The raw name of UPnP device.
            /// </summary>
            private string rawName;

            /// <summary>
            /// A value indicating whether the device is offline.
            /// </summary>
            private bool isOffline;

            /// <summary>
            /// A value indicating whether the device is allowed for sharing.
            /// </summary>
            private bool isAllowed;

            /// <summary>
            /// A value indicating whether the device is hidden.
            /// </summary>
            private bool isHidden;

            /// <summary>
            /// Initializes a new instance of the <see cref="OneDeviceViewModel"/> class.
            /// </summary>
            /// <param name="deviceSettings">The device settings.</param>
            /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="deviceSettings"/> is <c>null</c>.</exception>
            public OneDeviceViewModel(AdvancedMediaServerDeviceSettings deviceSettings)
            {
                // Device settings are required, because the other properties read them without
                // further checks.
                if (deviceSettings == null)
                {
                    throw new ArgumentNullException("deviceSettings");
                }

                DeviceSettings = deviceSettings;

                // Name can be null if the AdvancedSettingsManagerService is not strict enough, see NMT-105048.
                if (string.IsNullOrEmpty(deviceSettings.IpAddress))
                {
                    this.name = deviceSettings.Name;
                }
                else
                {
                    this.name = string.Format(
                        CultureInfo.CurrentCulture,
                        "{0} ({1})",
                        deviceSettings.Name,
                        deviceSettings.IpAddress);
                }

                // The name without the IP address is kept separately for the group list.
                this.rawName = deviceSettings.Name;
                this.isAllowed = DeviceSettings.IsAllowed;
                this.isOffline = !DeviceSettings.IsOnline;
            }

            /// <summary>
            /// Gets or sets the name of UPnP device.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public override string Name
            {
                get
                {
                    // A null or empty name is shown as the unnamed-device text, but the field
                    // itself keeps the empty value.
                    if (!string.IsNullOrEmpty(this.name))
                    {
                        return name;
                    }

                    return Resources.Strings.IDS_PLUGIN_DLNA_OPT_UNNAMED_DEVICE;
                }

                set
                {
                    if (this.name == value)
                    {
                        return;
                    }

                    this.name = value;
                    ReportPropertyChanged();
                }
            }

            /// <summary>
            /// Gets or sets the raw name of UPnP device.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public string RawName
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.rawName))
                    {
                        return this.rawName;
                    }

                    return Resources.Strings.IDS_PLUGIN_DLNA_OPT_UNNAMED_DEVICE;
                }

                set
                {
                    if (this.rawName == value)
                    {
                        return;
                    }

                    this.rawName = value;
                    ReportPropertyChanged();
                }
            }

            /// <summary>
            /// Gets the access control identifier.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public override string AccessControlId
            {
                get
                {
                    // Identifiers are upper-cased so they compare equal to the stored hidden and
                    // MAC keys. A null value here throws.
                    return DeviceSettings.AccessControlId.ToUpperInvariant();
                }
            }

            /// <summary>
            /// Gets the IP address.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public override string IpAddress
            {
                get
                {
                    return DeviceSettings.IpAddress.ToUpperInvariant();
                }
            }

            /// <summary>
            /// Gets the device identifier.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public override string DeviceId
            {
                get
                {
                    return DeviceSettings.DeviceId.ToUpperInvariant();
                }
            }

            /// <summary>
            /// Gets a value indicating whether the device is offline.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public override bool IsOffline
            {
                get
                {
                    return this.isOffline;
                }

                set
                {
                    if (this.isOffline == value)
                    {
                        return;
                    }

                    this.isOffline = value;
                    ReportPropertyChanged();
                }
            }

            /// <summary>
            /// Gets or sets a value indicating whether the device is allowed for sharing.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public override bool IsAllowed
            {
                get
                {
                    return this.isAllowed;
                }

                set
                {
                    if (this.isAllowed == value)
                    {
                        return;
                    }

                    this.isAllowed = value;
                    ReportPropertyChanged();
                }
            }

            /// <summary>
            /// Gets or sets a value indicating whether a device is hidden.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public override bool IsHidden
            {
                get
                {
                    return this.isHidden;
                }

                set
                {
                    if (this.isHidden == value)
                    {
                        return;
                    }

                    this.isHidden = value;
                    ReportPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Implements the view model of a composite of UPnP devices using one shared device setting.
        /// </summary>
        private class ComposedDeviceViewModel : DeviceViewModel
        {
            /// <summary>
            /// The first reverse DNS hostname for the given IP address.
            /// </summary>
            private string hostName;

            /// <summary>
            /// A value indicating whether the device is allowed for sharing.
            /// </summary>
            private bool isAllowed;

            /// <summary>
            /// A value indicating whether the device is hidden.
            /// </summary>
            private bool isHidden;

            /// <summary>
            /// The list of integrated devices.
            /// </summary>
            public List<DeviceViewModel> Devices = new List<DeviceViewModel>();

            /// <summary>
            /// Initializes a new instance of the <see cref="ComposedDeviceViewModel"/> class.
            /// </summary>
            /// <param name="group">The group of one or more devices.</param>
            public ComposedDeviceViewModel(IGrouping<string, DeviceViewModel> group)
            {
                // The group holds one or more devices sharing one access control identifier. The
                // composite counts as hidden if any member is hidden, and as allowed only if every
                // member is allowed.
                this.isAllowed = true;
                foreach (var device in group)
                {
                    this.Devices.Add(device);
                    if (device.IsHidden)
                    {
                        this.isHidden = true;
                    }

                    if (!device.IsAllowed)
                    {
                        this.isAllowed = false;
                    }
                }
            }

            /// <summary>
            /// Returns a <see cref="System.String" /> that represents this instance.
            /// </summary>
            /// <returns>
            /// A <see cref="System.String" /> that represents this instance.
            /// </returns>
            public override string ToString()
            {
                // The member count is appended to help tell composites apart when debugging.
                return base.ToString() + @" Count:" + Devices.Count();
            }

            /// <summary>
            /// Gets or sets the name of UPnP device.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public override string Name
            {
                get
                {
                    string result;
                    if (Devices.Count > 1)
                    {
                        if (!string.IsNullOrWhiteSpace(HostName) && !string.IsNullOrWhiteSpace(IpAddress))
                        {
                            result = HostName + " (" + IpAddress + ")";
                        }
                        else if (!string.IsNullOrWhiteSpace(HostName))
                        {
                            result = HostName;
                        }
                        else if (!string.IsNullOrWhiteSpace(IpAddress))
                        {
                            result = IpAddress;
                        }
                        else
                        {
                            result = AccessControlId;
                        }
                    }
                    else
                    {
                        result = FirstDevice.Name;
                    }

                    return result;
                }

                // Renaming is ignored, because the composite name is always derived from its
                // members.
                set
                {
                    // ignore rename in composite view
                }
            }

            /// <summary>
            /// Gets or sets the reverse DNS hostname for the given IP address.
            /// </summary>
            public string HostName
            {
                get
                {
                    // Don't let the lazy load happen multiple times.
                    if (hostName == null)
                    {
                        if (!string.IsNullOrEmpty(IpAddress))
                        {
                            // Name lookup would fail if it had been loaded as IPv6 address with zero scope-id.
                            // Or by hostname, this says the UPnP client.
                            if (Devices.Count() > 1)
                            {
                                IPHostEntry hostEntry = null;

                                try
                                {
                                    hostEntry = Dns.GetHostEntry(IpAddress);
                                }
                                catch (SocketException)
                                {
                                    // This is expected
                                }
                                catch (Exception exception)
                                {
                                    Trace.Fail(exception.ToString());
                                }

                                // Paranoia testing for portability and DNS problems
                                if (hostEntry != null && !string.IsNullOrWhiteSpace(hostEntry.HostName))
                                {
                                    hostName = hostEntry.HostName;
                                }
                            }
                        }

                        // Don't set hostName to null and recompute!
                        if (hostName == null)
                        {
                            // No result, tried and inapplicable
                            hostName = @"";
                        }
                    }

                    return hostName;
                }

                // The setter may also store the value restored from the saved host name map.
                set
                {
                    hostName = value;
                }
            }

            /// <summary>
            /// Gets the access control identifier.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public override string AccessControlId
            {
                get
                {
                    return FirstDevice.AccessControlId;
                }
            }

            /// <summary>
            /// Gets the device count of the current view.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            private int Count
            {
                get
                {
                    return Devices.Count();
                }
            }

            /// <summary>
            /// Gets the visibility of the expanded part of the ComboBox item.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public Visibility ExpanderVisibility
            {
                get
                {
                    if (Count <= 1)
                    {
                        return Visibility.Collapsed;
                    }

                    return Visibility.Visible;
                }
            }

            /// <summary>
            /// Gets the visibility of the Group button.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public Visibility SingleVisibility
            {
                get
                {
                    if (Count > 1)
                    {
                        return Visibility.Collapsed;
                    }

                    return Visibility.Visible;
                }
            }

            /// <summary>
            /// Gets the to be shared data structure not shown in the UI.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public object Group
            {
                get
                {
                    // Names are only ever added to the set, never removed, and SortedSet keeps
                    // them ordered and unique.
                    if (groupItems == null)
                    {
                        groupItems = new SortedSet<string>();
                    }

                    groupItems.UnionWith(from device in Devices.OfType<OneDeviceViewModel>() select device.RawName);
                    return groupItems;
                }
            }

            /// <summary>
            /// The names of the grouped devices.
            /// </summary>
            private SortedSet<string> groupItems;

            /// <summary>
            /// Gets the IP address.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public override string IpAddress
            {
                get
                {
                    return FirstDevice.IpAddress;
                }
            }

            /// <summary>
            /// Gets the device identifier.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public override string DeviceId
            {
                get
                {
                    // DeviceSettings is not set in this class's constructor, so this getter
                    // depends on it being assigned elsewhere.
                    return DeviceSettings.DeviceId.ToUpperInvariant();
                }
            }

            /// <summary>
            /// Gets a value indicating whether all devices are offline.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public override bool IsOffline
            {
                get
                {
                    // An empty group counts as offline, because zero offline devices equals a
                    // count of zero.
                    return Devices.Where(device => device.IsOffline).Count() == Devices.Count();
                }

                // Setting the offline flag is ignored, because it is always derived from the
                // members.
                set
                {
                }
            }

            /// <summary>
            /// Gets or sets a value indicating whether all devices are allowed.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public override bool IsAllowed
            {
                get
                {
                    return this.isAllowed;
                }

                set
                {
                    if (this.isAllowed == value)
                    {
                        return;
                    }

                    this.isAllowed = value;

                    // Propagate changes to other devices
                    foreach (DeviceViewModel device in this.Devices)
                    {
                        device.IsAllowed = value;
                    }

                    ReportPropertyChanged();
                }
            }

            /// <summary>
            /// Gets or sets a value indicating whether a all devices are hidden.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used via XAML.")]
            public override bool IsHidden
            {
                get
                {
                    return this.isHidden;
                }

                set
                {
                    if (this.isHidden == value)
                    {
                        return;
                    }

                    this.isHidden = value;

                    // Propagate changes to other devices
                    foreach (DeviceViewModel device in this.Devices)
                    {
                        device.IsHidden = value;
                    }

                    ReportPropertyChanged();
                }
            }

            /// <summary>
            /// Gets the first device in the group.
            /// </summary>
            /// <value>
            /// The first device.
            /// </value>
            private DeviceViewModel FirstDevice
            {
                get
                {
                    // FirstOrDefault returns null for an empty group, and the properties above
                    // that use it would then throw.
                    return Devices.FirstOrDefault();
                }
            }
        }
    }
}
