/*
 * A browsing view model for photos and videos on a DLNA device, exported through MEF under a
 * content-type contract and a view-model name. It has two presentations: a stack view that shows
 * each folder group of the query result as one stack, and a thumbnail view that shows the items of
 * a single folder group through a collection view of its own. That folder group, its name and its
 * lazily built view are shared state. View-mode changes, the end of loading and the overview
 * toggle keep this state up to date, and each of them discards the cached view so the getter
 * rebuilds it. The grouping-mode flags decide which media kinds are queried. The default action
 * either opens a stack or hands the photos to a separate image editor found by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.MediaLibrary;
using Ellemex.Library.Extensions;
using Ellemex.Library.Helper;
using Elnolin.Plugins.DLNA.Helper;
using Elnolin.Plugins.DLNA.Resources;
using Olymp.Sdk;
using Olymp.Sdk.Helper;
using Olymp.Sdk.ViewModels;
using Ellemex.Library;
using System.Windows.Data;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Windows;
using System.ComponentModel.Composition;
using Olymp.Sdk.Attributes;

namespace Elnolin.Plugins.DLNA.ViewModels
{
    /// <summary>
    /// The contract string is the same value that ContentType returns, so this view model is found
    /// by that content type as an ISearchResultViewModel.
    /// </summary>
    [Export]
    [Export("ContentType.DeviceImageVideo", typeof(ISearchResultViewModel))]
    [ExportViewModel("UPnPViewModes.UPnPDeviceImageVideoClass")]
    public class DeviceImageVideoClassViewModel : MainBrowsingViewModelBase, IBrowsingExtension
    {
        /// <summary>
        /// When set, these are disposed and cleared in Dispose, after the base class has been
        /// disposed.
        /// </summary>
        private PropertyBinding<bool> contentIsLoading;
        private PropertyBinding<string> contentTitle;

        /// <summary>
        /// The group name is kept apart from the group so the folder can be found again by name
        /// after a requery replaces the groups. Setting the cached view to null makes
        /// CurrentFolderCollectionView rebuild it on the next read.
        /// </summary>
        private string currentFolderGroupName;
        private CollectionViewGroup currentFolderGroup;
        private ICollectionView currentFolderCollectionView;

        /// <summary>
        /// MediaKinds reads the Photos and Videos bits of this value to decide which kinds of media
        /// the query asks for.
        /// </summary>
        private ImageVideoFilterModes currentGroupingMode = ImageVideoFilterModes.All;

        public DeviceImageVideoClassViewModel()
        : base(Elnolin.Plugins.DLNA.Properties.Settings.Default)
        {
        }

        protected override string ContentType => "ContentType.DeviceImageVideo";

        /// <summary>
        /// With a device context, the device name fills the devices title and an empty string fills
        /// its second argument. Any other context gets the pictures title.
        /// </summary>
        public override string Title => ItemContext is DeviceContentItemContext context ? string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Strings.IDS_PLUGIN_DLNA_MAIN_VIEW_TITLE_DEVICES,
            context.ViewModel.Name,
            string.Empty) : Strings.IDS_PLUGIN_DLNA_MAIN_VIEW_TITLE_PICTURES;

        protected override LibraryAdapter LibraryAdapter =>
            MediaLibraries.DeviceLibrary;

        public override bool IsSidebarVisible => true;


        #region MediaHub.Sdk.ViewModel.IBrowsingExtension

        public override bool IsBrowsingView => true;

        #endregion

        #region MediaHub.Sdk.ViewModel.MainBrowsingViewModel

        public override bool IsSearchSupported => false;

        /// <summary>
        /// The stack view binds to the grouped top-level view, and the thumbnail view binds to the
        /// single folder's view. The dependency attribute raises this property again whenever
        /// either named property changes.
        /// </summary>
        [ViewModelBase.PropertyDependency("MediaItemViewMode", "CurrentFolderCollectionView")]
        public ICollectionView CurrentActiveCollectionView => IsStackView ? CurrentCollectionView : CurrentFolderCollectionView;

        [ViewModelBase.PropertyDependency("IsStackView")]
        public ICollectionView CurrentFolderCollectionView
        {
            get
            {
                // With no folder selected, any cached view is dropped as well, so a stale view
                // cannot come back later.
                if (currentFolderGroup == null)
                {
                    currentFolderCollectionView = null;
                    return null;
                }

                if (currentFolderCollectionView == null)
                {
                    // GetDefaultView returns the same view for the same source, so the Any checks
                    // keep a reused view from getting its grouping and sorting added twice.
                    var collectionView = CollectionViewSource.GetDefaultView(currentFolderGroup.Items);
                    if (!collectionView.GroupDescriptions.Any())
                    {
                        collectionView.GroupDescriptions.Add(new UPnPFolderGroupDescription());
                    }
                    if (!collectionView.SortDescriptions.Any())
                    {
                        // Items sort by EventName, and ties are broken by RawFileName.
                        collectionView.SortDescriptions.Add(new SortDescription("EventName", ListSortDirection.Ascending));
                        collectionView.SortDescriptions.Add(new SortDescription("RawFileName", ListSortDirection.Ascending));
                    }

                    currentFolderCollectionView = collectionView;
                }

                return currentFolderCollectionView;
            }
        }


        private bool isOverviewEnabled = true;

        public bool IsOverviewEnabled
        {
            get => isOverviewEnabled;
            // Enabling only raises the change notification. Disabling marks every current group as
            // selected and then leaves the overview: the stack view switches to detail, and the
            // thumbnail view adopts SelectedGroup as its folder, dropping the cached view if the
            // group changed.
            set
            {
                if (isOverviewEnabled != value)
                {
                    isOverviewEnabled = value;
                    if (!isOverviewEnabled)
                    {
                        SetSelectedGroups(CurrentCollectionView.Groups.OfType<CollectionViewGroup>());

                        if (IsStackView)
                        {
                            SwitchToDetailView();
                        }
                        else if (currentFolderGroup != SelectedGroup)
                        {
                            currentFolderGroup = SelectedGroup;
                            if (currentFolderGroup != null)
                            {
                                this.currentFolderGroupName = currentFolderGroup.Name.ToString();
                            }
                            currentFolderCollectionView = null;
                        }

                        this.ReportPropertyChanged("CurrentFolderCollectionView");
                    }

                    this.ReportPropertyChanged("IsOverviewEnabled");
                }
            }
        }

        /// <summary>
        /// Directory is the only grouping offered, which is why the top-level groups are folders.
        /// </summary>
        protected override IEnumerable<MediaItemGroupingMode> RawMediaItemGroupingModes
        {
            get
            {
                yield return MediaItemGroupingMode.Directory;
            }
        }

        [ViewModelBase.PropertyDependency("MediaItemViewMode")]
        public bool IsStackView => MediaItemViewMode == "MediaHub.MediaItemViewMode.Stack";

        /// <summary>
        /// Order matters here: GoToOverview and OverviewCommand take the first entry, so Stack is
        /// the overview mode.
        /// </summary>
        protected override IEnumerable<string> SupportedMediaItemViewModes
        {
            get
            {
                yield return "MediaHub.MediaItemViewMode.Stack";
                yield return "MediaHub.MediaItemViewMode.Thumbnails";
            }
        }
        #endregion

        #region MediaHub.Sdk.ViewModel.MediaItemBrowsingViewModel

        /// <summary>
        /// For example, a mode with only the Photos bit yields just Photo, and a mode with both
        /// bits yields Photo and then Video. A mode with neither bit yields nothing.
        /// </summary>
        protected override IEnumerable<MediaKind> MediaKinds
        {
            get
            {
                if ((currentGroupingMode & ImageVideoFilterModes.Photos) != 0)
                {
                    yield return MediaKind.Photo;
                }
                if ((currentGroupingMode & ImageVideoFilterModes.Videos) != 0)
                {
                    yield return MediaKind.Video;
                }
            }
        }

        /// <summary>
        /// When loading ends in thumbnail view with a remembered folder, that folder is looked up
        /// again by name among the new groups. If it is gone, the first group is taken and its name
        /// is remembered. If there are no groups, the folder is cleared. The view is then dropped
        /// and the change raised, so the binding picks up the new items.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            Debug.Assert(e != null);

            if (e.Property.Name == "IsLoading" && !IsStackView && IsLoading == false)
            {
                if (!string.IsNullOrEmpty(currentFolderGroupName))
                {
                    if (CurrentCollectionView != null && CurrentCollectionView.Groups.Count > 0)
                    {
                        currentFolderGroup = CurrentCollectionView.Groups.
                            OfType<CollectionViewGroup>().
                            FirstOrDefault(item => item.Name.ToString() == currentFolderGroupName);

                        if (currentFolderGroup == null)
                        {
                            currentFolderGroup = CurrentCollectionView.Groups.OfType<CollectionViewGroup>().FirstOrDefault();
                            currentFolderGroupName = currentFolderGroup.Name.ToString();
                        }
                    }
                    else
                    {
                        currentFolderGroup = null;
                    }

                    currentFolderCollectionView = null;
                    this.ReportPropertyChanged("CurrentFolderCollectionView");
                }

            }
        }

        /// <summary>
        /// Leaving stack mode takes SelectedGroup as the folder, and the cached view survives only
        /// if the group is the same one. A null selection clears both the name and the view.
        /// Entering stack mode leaves the folder state as it is.
        /// </summary>
        protected override void OnMediaItemViewModeChanged(string oldValue, string newValue)
        {
            Debug.Assert(oldValue != newValue, "Old value and new value should be different");

            base.OnMediaItemViewModeChanged(oldValue, newValue);

            if (newValue != "MediaHub.MediaItemViewMode.Stack")
            {
                Trace.Assert(SelectedGroup != null, "this.SelectedGroup should be not null");
                if (currentFolderGroup != SelectedGroup)
                {
                    currentFolderCollectionView = null;
                }
                currentFolderGroup = SelectedGroup;
                if (currentFolderGroup == null)
                {
                    currentFolderGroupName = string.Empty;
                    currentFolderCollectionView = null;
                }
                else
                {
                    currentFolderGroupName = currentFolderGroup.Name.ToString();
                }
            }
        }

        #endregion

        protected override void OnLoaded()
        {
            base.OnLoaded();
        }

        protected override void OnItemContextChanged(object oldValue, object newValue)
        {
            base.OnItemContextChanged(oldValue, newValue);

            // A new device context forces a requery before the view is reset to the overview.
            if (ItemContext is DeviceContentItemContext)
                ForceUpdateQuery();

            // This raises a change only if the overview was off. The setter's heavier path runs
            // only when the overview is being disabled.
            IsOverviewEnabled = true;
            SwitchToOverview();
            this.ReportPropertyChanged("Title");
        }

        protected override void OnQueryFinished()
        {
            base.OnQueryFinished();

            // For example, a result with exactly one folder group sets this to false, which runs
            // the setter's disabling path: that group is selected and the detail view opens. No
            // view, no groups or several groups keep the overview on.
            IsOverviewEnabled = CurrentCollectionView == null ||
                CurrentCollectionView.Groups == null ||
                CurrentCollectionView.Groups.Count != 1;
        }

        protected override ICollectionView CreateCollectionView(IEnumerable collection, GroupDescription groupDescription)
        {
            // A FolderGroupDescription is swapped for the UPnP one, so groups are keyed by
            // UPnPFolderGroupName. No other passed description is added here before
            // RefineGroupDescriptions runs.
            var collectionView = CollectionViewSource.GetDefaultView(collection);
            if (groupDescription is FolderGroupDescription)
            {
                collectionView.GroupDescriptions.Add(new UPnPFolderGroupDescription());
            }

            this.RefineGroupDescriptions(collectionView.GroupDescriptions);

            return collectionView;
        }

        public void UpdateItemsByGroupingMode(DeviceContentItemContext itemContext, ImageVideoFilterModes mode)
        {
            // The context is assigned before the null check, so a null context is still stored,
            // while the grouping mode stays as it was.
            ItemContext = itemContext;
            if (itemContext == null)
            {
                return;
            }

            ReportPropertyChanged("Title");

            // The mode is stored before the requery, because MediaKinds reads it while the query
            // is being built.
            this.currentGroupingMode = mode;

            SearchQuery = string.Empty;
            InvalidateQuery(UpdateQueryMode.ReQueryAndSelectFirstItem);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (contentIsLoading != null)
            {
                contentIsLoading.Dispose();
                contentIsLoading = null;
            }
            if (contentTitle != null)
            {
                contentTitle.Dispose();
                contentTitle = null;
            }
        }

        public override void GoToOverview()
        {
            // This picks the first supported mode, which is Stack.
            MediaItemViewMode = SupportedMediaItemViewModes.FirstOrDefault();
        }

        /// <summary>
        /// Each read builds a new command. It can execute only when an overview mode exists and is
        /// not the current mode.
        /// </summary>
        public override ICommand OverviewCommand => new GenericCommand()
        {
            CanExecuteCallback = (a) =>
            {
                var overviewMode = SupportedMediaItemViewModes.FirstOrDefault();
                return overviewMode != null && MediaItemViewMode != overviewMode;
            },
            ExecuteCallback = (a) => GoToOverview()
        };
        /// <summary>
        /// In stack view, the default action opens the selected group. Otherwise the editor opens
        /// only if all selected items are photos. All returns true for an empty selection, so
        /// having nothing selected also opens the editor.
        /// </summary>
        public override void DefaultAction()
        {
            if (IsStackView)
            {
                if (SelectedGroup != null)
                {
                    SwitchToDetailView();
                }
            }
            else
            {
                var items = SelectedItems.OfType<IUIMediaItem>();

                if (items.All(item => MediaKind.Photo == item.MediaKind))
                {
                    EditImage();
                }
            }
        }


        protected void EditImage()
        {
            // Nothing happens unless both the photo collection and the current view exist.
            var imageCollection = CreateCollectionViewByType(MediaKind.Photo);
            if (imageCollection != null && CurrentCollectionView != null)
            {
                var model = CompositionHelper.Default.Container.GetExportedValue<object>("Moveit.DeviceImageEdit");

                // The editor type is resolved by an assembly-qualified name, and SetItems is
                // resolved by reflection. If either cannot be found, the method returns without
                // changing the view. The call relies on the current view having at least one group
                // description.
                var deviceImageEditViewModelType = Type.GetType("Olymp.ViewModels.DeviceImageEditViewModel,MediaHub.Core");
                if (null != deviceImageEditViewModelType)
                {
                    var methodInfo = deviceImageEditViewModelType.GetMethod("SetItems");
                    if (null != methodInfo)
                    {
                        methodInfo.Invoke(model, new object[] { imageCollection, ImageEditMode.Normal, CurrentCollectionView.GroupDescriptions[0] });
                        MainView.TrySelectView("Moveit.DeviceImageEdit", ItemContext);
                    }
                }
            }
        }

        /// <summary>
        /// With no item or one item selected, the collection takes every item of the given kind
        /// from the active view, and its current item is moved to the selected one. With several
        /// selected, only the selected items of that kind are taken. For example, three selected
        /// items that are two photos and a video give a collection of the two photos.
        /// </summary>
        private ICollectionView CreateCollectionViewByType(MediaKind mediaKind)
        {
            var items = new System.Collections.ObjectModel.ObservableCollection<IMediaItem>();
            var selectedCollectionView = CollectionViewSource.GetDefaultView(items);
            ICollectionView returnCollection = null;

            if (SelectedItems.IsNullOrEmpty() || SelectedItems.Count == 1)
            {
                var activeCollectionView = CurrentActiveCollectionView;
                if (activeCollectionView != null)
                {
                    foreach (var item in activeCollectionView.SourceCollection.OfType<IMediaItem>())
                    {
                        if (mediaKind == item.MediaKind)
                        {
                            items.Add(item);
                        }
                    }
                }

                returnCollection = selectedCollectionView;
                if (!SelectedItems.IsNullOrEmpty())
                {
                    returnCollection.MoveCurrentTo(SelectedItems[0]);
                }
            }
            else
            {
                foreach (var item in SelectedItems)
                {
                    if (mediaKind == item.MediaKind)
                    {
                        // The cast expects each selected item of the matching kind to also be an
                        // IMediaItem.
                        items.Add((IMediaItem)item);
                    }
                }

                returnCollection = selectedCollectionView;
            }
            return returnCollection;
        }

        #region Zoom and Display Mode

        /// <summary>
        /// Zoom is always available, while the display-mode selector is hidden and cannot be
        /// changed.
        /// </summary>
        public bool CanZoom => true;
        public bool IsZoomVisible => true;

        public bool CanChangeMediaItemDisplayMode => false;
        public bool IsMediaItemDisplayModesSelectorVisible => false;
        public MediaItemDisplayMode MediaItemDisplayMode { get; set; }

        #endregion
    }
}
