// Stand-in for the host SDK's screen types (Olymp.Sdk.ViewModels): the base of the view models, the
// host's main view model as plug-ins see it, options dialog and option tab, and the command whose
// callbacks a view model sets; the pages of the main view and the browsing of a library's items in
// groups, the sidebar's items and categories, and the progress list.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Configuration;
using System.Windows.Data;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.MediaLibrary;

namespace Olymp.Sdk.ViewModels
{
    /// <summary>
    /// The base of the host's view models: a DependencyObject (so it has the Dispatcher of the thread
    /// that made it) that reports property changes; a change of a property is also reported for each
    /// property marked as depending on it.
    /// </summary>
    public abstract class ViewModelBase : DependencyObject, INotifyPropertyChanged
    {
        private readonly Dictionary<string, List<string>> dependents;

        protected ViewModelBase()
        {
            dependents = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SelectMany(p => p.GetCustomAttributes<PropertyDependencyAttribute>(true)
                    .SelectMany(a => a.PropertyNames)
                    .Select(source => new { source, dependent = p.Name }))
                .GroupBy(x => x.source, x => x.dependent)
                .ToDictionary(g => g.Key, g => g.Distinct().ToList());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The host's main view model, or null while there is none.</summary>
        public IMainViewModel MainView
        {
            get { return CompositionHelper.Default.Container?.GetExportedValueOrDefault<IMainViewModel>(); }
        }

        protected void ReportPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (propertyName != null && dependents.TryGetValue(propertyName, out List<string> names))
            {
                foreach (string name in names)
                {
                    ReportPropertyChanged(name);
                }
            }
        }

        /// <summary>Runs the action later on the view model's dispatcher.</summary>
        protected void BeginInvoke(Action action)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }

        /// <summary>Marks a property whose value follows from the named properties.</summary>
        [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
        public sealed class PropertyDependencyAttribute : Attribute
        {
            public PropertyDependencyAttribute(params string[] propertyNames)
            {
                PropertyNames = propertyNames;
            }

            public string[] PropertyNames { get; }
        }
    }

    /// <summary>The host's main view model, as plug-ins call it.</summary>
    public interface IMainViewModel
    {
        /// <summary>Whether the system's stream server runs after startup.</summary>
        bool GetSystemStreamServerState { get; }

        /// <summary>Switches the system's stream server; false when it could not be switched.</summary>
        bool SetStreamServerState(bool isEnabled, bool isAutorun);

        /// <summary>The page shown, and the view mode it was selected by.</summary>
        MainViewModelBase CurrentViewModel { get; }

        string ViewMode { get; }

        /// <summary>Raised when the size of the thumbnails that follow the window changed.</summary>
        event EventHandler<EventArgs> AutoThumbnailSizeChanged;

        /// <summary>Shows the page exported under the view mode, for the item; true when the page shown changed.</summary>
        bool TrySelectView(string viewMode, object itemContext);

        void OpenOptionDialog();
    }

    /// <summary>A page of the options dialog that keeps its values until they are applied.</summary>
    public interface IOptionsDialog
    {
        bool CanApply();

        void Apply();

        void Revert();
    }

    /// <summary>A command that runs the callbacks it is given; without a CanExecuteCallback it can always run.</summary>
    public class GenericCommand : ICommand
    {
        public Func<object, bool> CanExecuteCallback { get; set; }

        public Action<object> ExecuteCallback { get; set; }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return CanExecuteCallback == null || CanExecuteCallback(parameter);
        }

        public void Execute(object parameter)
        {
            ExecuteCallback?.Invoke(parameter);
        }
    }

    /// <summary>A tab of the options dialog; a limited tab is shown as not available.</summary>
    public class OptionTab : UserControl
    {
        public virtual bool IsLimited
        {
            get { return false; }
        }
    }

    /// <summary>The options dialog, the window that holds the option tabs.</summary>
    public class OptionDialog : Window
    {
        /// <summary>
        /// Lets the user pick a folder, starting at the given one; no one picks here, so the dialog is
        /// taken as confirmed at the folder it starts at.
        /// </summary>
        public static string BrowseForSelectFolder(string initialFolder)
        {
            return initialFolder;
        }
    }

    /// <summary>A command that never runs.</summary>
    public sealed class NullCommand : ICommand
    {
        public static NullCommand Default { get; } = new NullCommand();

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return false;
        }

        public void Execute(object parameter)
        {
        }
    }

    /// <summary>A view model whose results the host's search shows, exported under its content type.</summary>
    public interface ISearchResultViewModel
    {
    }

    /// <summary>The zoom and display-mode controls that a browsing page offers.</summary>
    public interface IBrowsingExtension
    {
        bool CanZoom { get; }

        bool IsZoomVisible { get; }

        bool CanChangeMediaItemDisplayMode { get; }

        bool IsMediaItemDisplayModesSelectorVisible { get; }

        MediaItemDisplayMode MediaItemDisplayMode { get; set; }
    }

    /// <summary>A running job as the progress list shows it.</summary>
    public interface IProgressInfo
    {
        string Description { get; }

        string ProgressInfo { get; }

        string ProgressDetails { get; }

        string ProgressBubble { get; }

        string ToolTip { get; }

        int TotalProgress { get; }

        bool HasTotalRemainTime { get; }

        TimeSpan TotalRemainTime { get; }

        bool IsIndeterminate { get; }

        bool IsCancelButtonHidden { get; }

        bool IsSuccessfullyDone { get; }

        ICommand CancelCommand { get; }

        ICommand GoBackCommand { get; }
    }

    /// <summary>The host's list of running jobs.</summary>
    public interface IProgressInfoViewModel
    {
        void Add(IProgressInfo progressInfo);

        void Remove(IProgressInfo progressInfo);
    }

    /// <summary>The host's list of running jobs: each job (the same object) at most once, in the order added.</summary>
    [Export(typeof(IProgressInfoViewModel))]
    public class ProgressInfoViewModel : IProgressInfoViewModel
    {
        public ObservableCollection<IProgressInfo> Items { get; } = new ObservableCollection<IProgressInfo>();

        public void Add(IProgressInfo progressInfo)
        {
            if (IndexOf(progressInfo) < 0)
            {
                Items.Add(progressInfo);
            }
        }

        public void Remove(IProgressInfo progressInfo)
        {
            int index = IndexOf(progressInfo);
            if (index >= 0)
            {
                Items.RemoveAt(index);
            }
        }

        private int IndexOf(IProgressInfo progressInfo)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (ReferenceEquals(Items[i], progressInfo))
                {
                    return i;
                }
            }
            return -1;
        }
    }

    /// <summary>A connected device as the host's screens show it.</summary>
    public interface IDeviceItemViewModel
    {
        bool IsDeviceScanning { get; set; }

        void StopScanning();
    }

    /// <summary>The view mode of no page.</summary>
    public static class MainViewMode
    {
        public const string Undefined = "MainViewMode.Undefined";
    }

    /// <summary>A series of views the host leads the user through, in order.</summary>
    public class GuidedWorkflow
    {
        public GuidedWorkflow(string key, IEnumerable<string> associatedViews)
        {
            Key = key;
            AssociatedViews = associatedViews.ToList().AsReadOnly();
        }

        public string Key { get; }

        public IEnumerable<string> AssociatedViews { get; }
    }

    /// <summary>
    /// A page of the main view. ContentViewMode names the page it hosts (ContentViewModel), taken from
    /// the container; the host sets ItemContext to the item the page is shown for, and activates the
    /// page (and its content) when it shows it.
    /// </summary>
    public abstract class MainViewModelBase : ViewModelBase, ISearchResultViewModel, IDisposable
    {
        public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(
            "IsLoading", typeof(bool), typeof(MainViewModelBase),
            new PropertyMetadata(false, (d, e) => ((MainViewModelBase)d).ReportPropertyChanged("IsLoading")));

        public static readonly DependencyProperty ItemContextProperty = DependencyProperty.Register(
            "ItemContext", typeof(object), typeof(MainViewModelBase),
            new PropertyMetadata(null, (d, e) => ((MainViewModelBase)d).ItemContextChanged(e)));

        private string contentViewMode;
        private MainViewModelBase contentViewModel;
        private bool isLoaded;

        public virtual string Title => string.Empty;

        public virtual bool IsSidebarVisible => false;

        public virtual bool IsBrowsingView => false;

        public virtual bool IsSearchSupported => false;

        /// <summary>The contract under which the page is exported as a search result.</summary>
        protected virtual string ContentType => null;

        /// <summary>The library the page shows.</summary>
        protected virtual LibraryAdapter LibraryAdapter => MediaLibraries.LocalLibrary;

        public string ContentViewMode
        {
            get
            {
                return contentViewMode;
            }
            set
            {
                contentViewMode = value;
                ContentViewModel = string.IsNullOrEmpty(value) ? null : CompositionHelper.Default.Container.GetExportedValue<ViewModelBase>(value) as MainViewModelBase;
                ReportPropertyChanged();
            }
        }

        public MainViewModelBase ContentViewModel
        {
            get
            {
                return contentViewModel;
            }
            private set
            {
                contentViewModel = value;
                ReportPropertyChanged();
            }
        }

        public bool IsLoading
        {
            get { return (bool)GetValue(IsLoadingProperty); }
            set { SetValue(IsLoadingProperty, value); }
        }

        public object ItemContext
        {
            get { return GetValue(ItemContextProperty); }
            set { SetValue(ItemContextProperty, value); }
        }

        /// <summary>The workflow the page takes part in, or null.</summary>
        public GuidedWorkflow GuidedWorkflow { get; private set; }

        /// <summary>Goes on with the workflow through the views that remain.</summary>
        public void ContinueGuidedWorkflow(string key, string[] remainingViews)
        {
            GuidedWorkflow = new GuidedWorkflow(key, remainingViews);
        }

        public virtual ICommand OverviewCommand => new GenericCommand { ExecuteCallback = parameter => GoToOverview() };

        /// <summary>Goes back to the page's overview; a page without one stays as it is.</summary>
        public virtual void GoToOverview()
        {
        }

        /// <summary>The host shows the page: the first time, it is loaded; each time, it and its content are activated.</summary>
        public void Activate()
        {
            if (!isLoaded)
            {
                isLoaded = true;
                OnLoaded();
            }
            OnActivated();
            if (ContentViewModel != null && ContentViewModel != this)
            {
                ContentViewModel.Activate();
            }
        }

        /// <summary>The host shows another page.</summary>
        public void Deactivate()
        {
            if (ContentViewModel != null && ContentViewModel != this)
            {
                ContentViewModel.Deactivate();
            }
            OnDeactivated();
        }

        protected virtual void OnLoaded()
        {
        }

        protected virtual void OnActivated()
        {
        }

        protected virtual void OnDeactivated()
        {
        }

        protected virtual void OnItemContextChanged(object oldValue, object newValue)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        private void ItemContextChanged(DependencyPropertyChangedEventArgs e)
        {
            OnItemContextChanged(e.OldValue, e.NewValue);
            ReportPropertyChanged("ItemContext");
        }
    }

    /// <summary>
    /// A page that browses the items of MediaKinds in its library, grouped by the grouping mode, in
    /// an overview of the groups (the first of SupportedMediaItemViewModes) or a detail view of the
    /// selected groups' items (the others). A query runs on the page's dispatcher after it was asked
    /// for; later changes of the library are brought into the items shown.
    /// </summary>
    public abstract class MainBrowsingViewModelBase : MainViewModelBase
    {
        private readonly ApplicationSettingsBase settings;
        private ObservableCollection<LibraryItemViewModel> items;
        private ICollectionView currentCollectionView;
        private ICollectionView currentDetailCollectionView;
        private IList<CollectionViewGroup> selectedGroups = new List<CollectionViewGroup>();
        private IList<IUIMediaItem> selectedItems = new List<IUIMediaItem>();
        private string mediaItemViewMode;
        private string searchQuery = string.Empty;
        private bool isQueryRunning;
        private bool isQueryQueued;
        private bool selectFirstItem;
        private int itemsCount;
        private LibraryAdapter watchedLibrary;

        /// <summary>The settings keep the grouping mode under "&lt;class name&gt;_MediaItemGroupingMode".</summary>
        protected MainBrowsingViewModelBase(ApplicationSettingsBase settings)
        {
            this.settings = settings;
        }

        public enum UpdateQueryMode
        {
            CurrentGroupSelection,
            ReQueryAndSelectFirstItem,
        }

        protected virtual IEnumerable<string> SupportedMediaItemViewModes => Enumerable.Empty<string>();

        protected virtual IEnumerable<MediaKind> MediaKinds => Enumerable.Empty<MediaKind>();

        protected virtual IEnumerable<MediaItemGroupingMode> RawMediaItemGroupingModes => Enumerable.Empty<MediaItemGroupingMode>();

        /// <summary>The grouping kept in the settings when it is one of RawMediaItemGroupingModes, else the first of them.</summary>
        public MediaItemGroupingMode MediaItemGroupingMode
        {
            get
            {
                var modes = RawMediaItemGroupingModes.ToList();
                MediaItemGroupingMode saved;
                if (settings != null && Enum.TryParse(settings[GetType().Name + "_MediaItemGroupingMode"] as string, out saved) && modes.Contains(saved))
                {
                    return saved;
                }
                return modes.FirstOrDefault();
            }
        }

        public string MediaItemViewMode
        {
            get
            {
                return mediaItemViewMode ?? SupportedMediaItemViewModes.FirstOrDefault();
            }
            set
            {
                string oldValue = MediaItemViewMode;
                if (oldValue != value)
                {
                    mediaItemViewMode = value;
                    OnMediaItemViewModeChanged(oldValue, value);
                    ReportPropertyChanged();
                }
            }
        }

        public ICollectionView CurrentCollectionView
        {
            get
            {
                return currentCollectionView;
            }
            protected set
            {
                currentCollectionView = value;
                ReportPropertyChanged();
            }
        }

        /// <summary>The items of the selected groups, while a detail view is shown.</summary>
        public virtual ICollectionView CurrentDetailCollectionView
        {
            get
            {
                return currentDetailCollectionView;
            }
            protected set
            {
                currentDetailCollectionView = value;
                ReportPropertyChanged();
            }
        }

        public virtual ICollectionView ActiveCollectionView => CurrentCollectionView;

        public IList<CollectionViewGroup> SelectedGroups => selectedGroups;

        public CollectionViewGroup SelectedGroup => selectedGroups.FirstOrDefault();

        public IList<IUIMediaItem> SelectedItems => selectedItems;

        public IUIMediaItem SelectedItem => selectedItems.FirstOrDefault();

        /// <summary>The number of items found.</summary>
        public int ItemsCount
        {
            get
            {
                return itemsCount;
            }
            private set
            {
                if (itemsCount != value)
                {
                    itemsCount = value;
                    ReportPropertyChanged();
                }
            }
        }

        public bool IsQueryRunning
        {
            get
            {
                return isQueryRunning;
            }
            private set
            {
                if (isQueryRunning != value)
                {
                    isQueryRunning = value;
                    ReportPropertyChanged();
                }
            }
        }

        /// <summary>Text the items' names must hold; a change runs the query again.</summary>
        public string SearchQuery
        {
            get
            {
                return searchQuery;
            }
            set
            {
                value = value ?? string.Empty;
                if (searchQuery != value)
                {
                    searchQuery = value;
                    ReportPropertyChanged();
                    InvalidateQuery(UpdateQueryMode.CurrentGroupSelection);
                }
            }
        }

        private bool IsOverview => MediaItemViewMode == SupportedMediaItemViewModes.FirstOrDefault();

        public void SetSelectedGroups(IEnumerable<CollectionViewGroup> groups)
        {
            selectedGroups = (groups ?? Enumerable.Empty<CollectionViewGroup>()).ToList().AsReadOnly();
            ReportPropertyChanged(nameof(SelectedGroups));
            ReportPropertyChanged(nameof(SelectedGroup));
        }

        public void SetSelectedItems(IList<IUIMediaItem> items)
        {
            selectedItems = (items ?? new List<IUIMediaItem>()).ToList().AsReadOnly();
            ReportPropertyChanged(nameof(SelectedItems));
            ReportPropertyChanged(nameof(SelectedItem));
        }

        /// <summary>Keeps only the first selected item.</summary>
        public void CollapseSelection()
        {
            SetSelectedItems(selectedItems.Take(1).ToList());
        }

        public void SwitchToOverview()
        {
            MediaItemViewMode = SupportedMediaItemViewModes.FirstOrDefault();
        }

        public void SwitchToDetailView()
        {
            MediaItemViewMode = SupportedMediaItemViewModes.Skip(1).FirstOrDefault() ?? SupportedMediaItemViewModes.FirstOrDefault();
        }

        public override void GoToOverview()
        {
            SwitchToOverview();
        }

        /// <summary>Opens the selected group from the overview.</summary>
        public virtual void DefaultAction()
        {
            if (IsOverview && SelectedGroup != null)
            {
                SwitchToDetailView();
            }
        }

        /// <summary>Runs the query (again) once the dispatcher gets to it; several calls before then run it once.</summary>
        public void InvalidateQuery(UpdateQueryMode mode)
        {
            selectFirstItem |= mode == UpdateQueryMode.ReQueryAndSelectFirstItem;
            IsQueryRunning = true;
            IsLoading = true;
            if (!isQueryQueued)
            {
                isQueryQueued = true;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RunQuery));
            }
        }

        public void ForceUpdateQuery()
        {
            InvalidateQuery(UpdateQueryMode.CurrentGroupSelection);
        }

        protected virtual void OnMediaItemViewModeChanged(string oldValue, string newValue)
        {
            CurrentDetailCollectionView = newValue == SupportedMediaItemViewModes.FirstOrDefault() ? null :
                CreateCollectionView(new ObservableCollection<IUIMediaItem>(SelectedGroups.SelectMany(group => group.Items.OfType<IUIMediaItem>())), null);
        }

        /// <summary>Whether an item found shows while a search query is set.</summary>
        protected virtual bool IsSearchVisible(IUIMediaItem mediaItem)
        {
            return true;
        }

        protected virtual void OnQueryFinished()
        {
        }

        protected virtual void FilesAdded(IEnumerable<LibraryItemViewModel> newItems)
        {
        }

        protected virtual void FilesModified(IList<LibraryItemViewModel> modifiedItems)
        {
        }

        /// <summary>Items that left the library were marked deleted and taken out of the items found.</summary>
        protected virtual void FilesDeleted()
        {
        }

        protected virtual ICollectionView CreateCollectionView(IEnumerable collection, GroupDescription groupDescription)
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(collection);
            if (groupDescription != null)
            {
                view.GroupDescriptions.Add(groupDescription);
            }
            RefineGroupDescriptions(view.GroupDescriptions);
            return view;
        }

        /// <summary>Keeps one grouping of each kind: a view handed out again keeps the groupings it had.</summary>
        protected void RefineGroupDescriptions(ObservableCollection<GroupDescription> groupDescriptions)
        {
            var kinds = new HashSet<Type>();
            foreach (GroupDescription description in groupDescriptions.ToList())
            {
                if (!kinds.Add(description.GetType()))
                {
                    groupDescriptions.Remove(description);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (watchedLibrary != null)
            {
                watchedLibrary.LibraryChanged -= OnLibraryChanged;
                watchedLibrary = null;
            }
            base.Dispose(disposing);
        }

        private void RunQuery()
        {
            isQueryQueued = false;
            bool selectFirst = selectFirstItem;
            selectFirstItem = false;
            if (watchedLibrary == null)
            {
                watchedLibrary = LibraryAdapter;
                watchedLibrary.LibraryChanged += OnLibraryChanged;
            }

            var previousGroups = selectedGroups.Select(group => group.Name).ToList();
            items = new ObservableCollection<LibraryItemViewModel>(FindItems());
            ItemsCount = items.Count;
            CurrentCollectionView = CreateCollectionView(items, MediaItemGroupingMode == MediaItemGroupingMode.Directory ? new FolderGroupDescription() : null);
            var groups = CurrentCollectionView.Groups == null ? new List<CollectionViewGroup>() : CurrentCollectionView.Groups.OfType<CollectionViewGroup>().ToList();
            if (selectFirst)
            {
                SetSelectedGroups(groups.Take(1));
                SetSelectedItems(items.Take(1).ToList<IUIMediaItem>());
            }
            else
            {
                SetSelectedGroups(groups.Where(group => previousGroups.Contains(group.Name)));
            }
            IsQueryRunning = false;
            IsLoading = false;
            OnQueryFinished();
        }

        /// <summary>The library's items of MediaKinds that are not hidden and hold the search query.</summary>
        private List<LibraryItemViewModel> FindItems()
        {
            var kinds = MediaKinds.ToList();
            return LibraryAdapter.Invoke(library => library.Entities.File.Where(file => kinds.Contains(file.MediaKind) && file.IsHidden != true).ToList(), DispatcherPriority.Normal)
                .Select(file => new LibraryItemViewModel(file))
                .Where(item => searchQuery.Length == 0 || (IsSearchVisible(item) && item.DisplayName.IndexOf(searchQuery, StringComparison.CurrentCultureIgnoreCase) >= 0))
                .ToList();
        }

        private void OnLibraryChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(UpdateFromLibrary));
        }

        /// <summary>New files are added to the items found; items whose files left the library are marked deleted and taken out.</summary>
        private void UpdateFromLibrary()
        {
            if (items == null || isQueryQueued)
            {
                return;
            }
            var found = FindItems();
            var foundKeys = new HashSet<long>(found.Select(item => item.Key));
            var shownKeys = new HashSet<long>(items.Select(item => item.Key));
            var added = found.Where(item => !shownKeys.Contains(item.Key)).ToList();
            var deleted = items.Where(item => !foundKeys.Contains(item.Key)).ToList();
            foreach (LibraryItemViewModel item in deleted)
            {
                item.IsDeleted = true;
                items.Remove(item);
            }
            foreach (LibraryItemViewModel item in added)
            {
                items.Add(item);
            }
            ItemsCount = items.Count;
            if (added.Count > 0)
            {
                FilesAdded(added);
            }
            if (deleted.Count > 0)
            {
                FilesDeleted();
            }
        }
    }

    /// <summary>An entry of the sidebar: it shows the page of its view mode for its item.</summary>
    public class SidebarItem : ViewModelBase
    {
        private string sidebarTitle;
        private bool isSelected;
        private bool isActiveItem;
        private bool isOpenedContextMenu;
        private bool isHoldSelected;

        public SidebarItem(string icon, string viewMode, object itemContext)
        {
            Icon = icon;
            ViewMode = viewMode;
            ItemContext = itemContext;
        }

        public string Icon { get; }

        public string ViewMode { get; }

        public object ItemContext { get; }

        public string SidebarTitle
        {
            get { return sidebarTitle; }
            set { sidebarTitle = value; ReportPropertyChanged(); }
        }

        public virtual string AutomationId => SidebarTitle;

        /// <summary>The category whose CustomItems hold this item.</summary>
        public SidebarCategory Parent { get; internal set; }

        public bool IsEnabled { get; set; } = true;

        public virtual bool IsCategory => false;

        /// <summary>Selected in the sidebar; an item selected tells its category.</summary>
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    ReportPropertyChanged();
                    if (value && Parent != null)
                    {
                        Parent.OnCategoryChanged(Parent, this);
                    }
                }
            }
        }

        public bool IsActiveItem
        {
            get { return isActiveItem; }
            set { isActiveItem = value; ReportPropertyChanged(); }
        }

        public bool IsOpenedContextMenu
        {
            get { return isOpenedContextMenu; }
            set { isOpenedContextMenu = value; ReportPropertyChanged(); }
        }

        public bool IsHoldSelected
        {
            get { return isHoldSelected; }
            set { isHoldSelected = value; ReportPropertyChanged(); }
        }
    }

    /// <summary>The items a sidebar category shows: those of each collection in Content, in order.</summary>
    public sealed class SidebarItemCollection : IEnumerable<SidebarItem>
    {
        public ObservableCollection<IEnumerable<SidebarItem>> Content { get; } = new ObservableCollection<IEnumerable<SidebarItem>>();

        public int IndexOf(SidebarItem item)
        {
            int index = 0;
            foreach (SidebarItem current in this)
            {
                if (current == item)
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        public IEnumerator<SidebarItem> GetEnumerator()
        {
            return Content.SelectMany(items => items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The category that changed, and the item in it to select (null when it was expanded or collapsed).</summary>
    public class CategoryItemChangedEventArgs : EventArgs
    {
        public CategoryItemChangedEventArgs(SidebarItem itemToSelect)
        {
            ItemToSelect = itemToSelect;
        }

        public SidebarItem ItemToSelect { get; }
    }

    /// <summary>
    /// A sidebar entry that holds items. A category's own items go in CustomItems (they get it as
    /// Parent); CategoryChanged reports a change of this category or of one below it, the changed
    /// category being the sender.
    /// </summary>
    public class SidebarCategory : SidebarItem
    {
        private readonly string automationId;
        private bool isExpanded;

        public SidebarCategory(string automationId, string title, string icon, string viewMode)
            : base(icon, viewMode, null)
        {
            this.automationId = automationId;
            SidebarTitle = title;
            CustomItems.CollectionChanged += CustomItems_CollectionChanged;
        }

        public event EventHandler<CategoryItemChangedEventArgs> CategoryChanged;

        public SidebarItemCollection Items { get; } = new SidebarItemCollection();

        public ObservableCollection<SidebarItem> CustomItems { get; } = new ObservableCollection<SidebarItem>();

        public override string AutomationId => automationId;

        public override bool IsCategory => true;

        /// <summary>The view mode the category stands for.</summary>
        public string CurrentCategoryId => ViewMode;

        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }
            set
            {
                if (isExpanded != value)
                {
                    isExpanded = value;
                    ReportPropertyChanged();
                    OnCategoryChanged(this, null);
                }
            }
        }

        /// <summary>True until the category was first expanded by a selection in it.</summary>
        public bool IsFirstExpanded { get; set; } = true;

        public bool IsCategorySelected { get; set; }

        /// <summary>The items and, below each category among them, its items.</summary>
        public static IEnumerable<SidebarItem> GetDescendants(IEnumerable<SidebarItem> items)
        {
            foreach (SidebarItem item in items)
            {
                yield return item;
                if (item is SidebarCategory category)
                {
                    foreach (SidebarItem descendant in GetDescendants(category.Items))
                    {
                        yield return descendant;
                    }
                }
            }
        }

        internal void OnCategoryChanged(SidebarCategory category, SidebarItem itemToSelect)
        {
            CategoryChanged?.Invoke(category, new CategoryItemChangedEventArgs(itemToSelect));
            Parent?.OnCategoryChanged(category, itemToSelect);
        }

        private void CustomItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (SidebarItem item in e.OldItems ?? new SidebarItem[0])
            {
                item.Parent = null;
            }
            foreach (SidebarItem item in e.NewItems ?? new SidebarItem[0])
            {
                item.Parent = this;
            }
        }
    }
}
