/*
 * Shows the audio items of one DLNA device from the device library, grouped by directory, in two
 * modes: "Stack" is the folder overview and "Thumbnails" lists the items of one folder. The group
 * last chosen is kept both as a CollectionViewGroup and by its name, so it can be found again
 * after a reload has replaced the group objects. The folder's collection view is built lazily and
 * cached, and it is reset whenever that group changes. After each query or file change the
 * overview is allowed only when there is not exactly one group; with one group the view is forced
 * into the folder list. A new device context resets the view to the overview and starts a new
 * query.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

using Olymp.Sdk.ViewModels;
using Olymp.Sdk.Attributes;
using Olymp.Sdk.Helper;
using Ellemex.MediaLibrary;
using Ellemex.Library;
using Ellemex.Library.Extensions;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmContracts.MediaLibrary;

using Elnolin.Plugins.DLNA.Views;
using Elnolin.Plugins.DLNA.Resources;


namespace Elnolin.Plugins.DLNA.ViewModels
{
  /// <summary>
  /// Represents a viewmode where the album folders are listed in a grid. It is possible to switch between the overview mode and a detailed list with all files of this folder.
  /// </summary>
  [Export]
  [Export("ContentType.DeviceMusic", typeof(ISearchResultViewModel))]
  [ExportViewModel("UPnPViewModes.UPnPDeviceMusicClass")]
  public class DeviceMusicClassViewModel : MainBrowsingViewModelBase, IBrowsingExtension
  { 
    /// <summary>
    /// Name of the folder group shown in Thumbnails mode, used to find the same folder again after
    /// a reload.
    /// </summary>
    string currentFolderGroupName;
    CollectionViewGroup currentFolderGroup;
    
    /// <summary>
    /// Cached view over currentFolderGroup's items; null means it is rebuilt on the next read of
    /// CurrentFolderCollectionView.
    /// </summary>
    ICollectionView currentFolderCollectionView;
    /// <summary>
    /// Empty placeholder shown while a new device is queried, so the previous device's items
    /// disappear at once.
    /// </summary>
    ICollectionView emptyCollectionView = CollectionViewSource.GetDefaultView(new List<LibraryItemViewModel>());

    bool isOverviewEnabled = true;

    /// <summary>
    /// Constructs an instance of this class.
    /// </summary>
    protected DeviceMusicClassViewModel() : base(Properties.Settings.Default)
    {
    }

    protected override IEnumerable<String> SupportedMediaItemViewModes
    {
      // Stack is the folder overview and Thumbnails is the per-folder list; IsStackView and the
      // Thumbnails checks below rely on these two strings.
      get
      {
        yield return "MediaHub.MediaItemViewMode.Stack";
        yield return "MediaHub.MediaItemViewMode.Thumbnails";
      }
    }

    protected override IEnumerable<MediaKind> MediaKinds
    {
      get
      {
        yield return MediaKind.Audio;
      }
    }

    protected override string ContentType
    {
      get { return "ContentType.DeviceMusic"; }
    }

    protected override LibraryAdapter LibraryAdapter
    {
      get { return MediaLibraries.DeviceLibrary; }
    }

    /// <summary>
    /// Gets the title to display for the mode
    /// </summary>
    [PropertyDependency(new String[] { "MediaItemViewMode" })]
    public override string Title
    {
      get
      {
        DeviceContentItemContext context = this.ItemContext as DeviceContentItemContext;
        if (context == null)
        {
          return Strings.IDS_PLUGIN_DLNA_MAIN_VIEW_TITLE_MUSIC;
        }
        else
        {
          // Fills the device title format with the device view model's Name, passing an empty
          // string for the second argument.
          return String.Format(CultureInfo.CurrentCulture, Strings.IDS_PLUGIN_DLNA_MAIN_VIEW_TITLE_DEVICES, context.ViewModel.Name, String.Empty);
        }
      }
    }
        
    [PropertyDependency(new String[] { "MediaItemViewMode", "CurrentFolderCollectionView" })]
    public ICollectionView CurrentActiveCollectionView
    {
      // Stack mode shows the grouped folder overview; the other mode shows only the current
      // folder.
      get { return this.IsStackView ? base.CurrentCollectionView : this.CurrentFolderCollectionView; }
    }
     
    [PropertyDependency(new String[] { "IsStackView" })]
    public ICollectionView CurrentFolderCollectionView
    {
      get
      {
        // Having no folder also drops the cached view, so a later folder starts from a fresh view.
        if (this.currentFolderGroup == null)
        {
          this.currentFolderCollectionView = null;
          return null;
        }
        else if (this.currentFolderCollectionView == null)
        { 
          // GetDefaultView returns the same shared view each time for the same Items collection.
          // The Any() checks therefore stop grouping and sorting from being added twice when the
          // cache is rebuilt for a folder seen before.
          ICollectionView newCollectionView = CollectionViewSource.GetDefaultView(this.currentFolderGroup.Items);
          if (!newCollectionView.GroupDescriptions.Any())
          {
            newCollectionView.GroupDescriptions.Add(new UPnPFolderGroupDescription());
          }

          if (!newCollectionView.SortDescriptions.Any())
          {
            // Items sort by EventName first, and items with equal EventName sort by RawFileName,
            // both ascending.
            newCollectionView.SortDescriptions.Add(new SortDescription("EventName", ListSortDirection.Ascending));
            newCollectionView.SortDescriptions.Add(new SortDescription("RawFileName", ListSortDirection.Ascending));
          }

          this.currentFolderCollectionView = newCollectionView;
        }
          
        return this.currentFolderCollectionView;
      }
    }

    protected override IEnumerable<MediaItemGroupingMode> RawMediaItemGroupingModes
    {
      get
      {
        yield return MediaItemGroupingMode.ByDirectory;
      }
    }

    /// <summary>
    /// Gets the value indicating whether the sidebar is rendered visible. This property is always true.
    /// </summary>
    public override bool IsSidebarVisible
    {
      get { return true; }
    }

    public override bool IsBrowsingView
    {
      get { return true; }
    }

    /// <summary>
    /// This property indicates whether the search mode is supported or not within this viewmode.
    /// This is used to indicate if the 'search' appbar is enabled or disabled in the case of a ContentViewModel request or if this ViewModel
    /// is put in 'bypass' mode, where any content item will forward itself to the collection view of the viewmode.
    /// </summary>
    public override bool IsSearchSupported
    {
      get { return false; }
    }
  
    [PropertyDependency(new String[] { "MediaItemViewMode" })]
    public bool IsStackView
    {
      get { return this.MediaItemViewMode == "MediaHub.MediaItemViewMode.Stack"; }
    }

    [PropertyDependency(new String[] { "SelectedItems" })]
    public Boolean IsSingleGroupSelection
    {
      // True only when exactly one group is selected; a null selection counts as false.
      get { return ((this.SelectedGroups != null) && (this.SelectedGroups.Count == 1)); }
    }
       
    [PropertyDependency(new String[] { "MediaItemViewMode", "CurrentCollectionView", "CurrentDetailCollectionView" })]
    public override ICollectionView ActiveCollectionView
    {
      // Unlike CurrentActiveCollectionView, the non-stack case here uses the base detail view
      // rather than the per-folder view.
      get { return this.IsStackView ? base.CurrentCollectionView : base.CurrentDetailCollectionView; }
    }

    /// <summary>
    /// Gets the collection view for media items currently loaded (while media item view mode is detail). Class view model where items grouped by folder can implement this 
    /// member to result in a seamless transision when toggling between thumbnail and detail view mode.
    /// </summary>
    public override ICollectionView CurrentDetailCollectionView { get; protected set; }
       
    public bool IsOverviewEnabled
    {
      get
      {
        return this.isOverviewEnabled;
      }
      set
      {
        // Setting the value it already has does nothing and raises no notification.
        if (this.isOverviewEnabled != value)
        {
          this.isOverviewEnabled = value;
          // Turning the overview off selects every group and leaves Stack mode. The callers that
          // compute false do so only when CurrentCollectionView and its Groups are non-null, which
          // the next line depends on.
          if (!this.isOverviewEnabled)
          {
            //enforce selecting all groups
            SetSelectedGroups(this.CurrentCollectionView.Groups.OfType<CollectionViewGroup>());

            // In Thumbnails mode the shown folder follows SelectedGroup, and the cached view is
            // reset only if the group actually changed.
            if (this.IsStackView)
              this.SwitchToDetailView();
            else if (!Object.Equals(this.currentFolderGroup, this.SelectedGroup))
            {
              this.currentFolderGroup = this.SelectedGroup;
              if (this.currentFolderGroup != null)
                this.currentFolderGroupName = this.currentFolderGroup.Name.ToString();
              this.currentFolderCollectionView = null;
            }
            this.ReportPropertyChanged("CurrentFolderCollectionView");
          }
          this.ReportPropertyChanged("IsOverviewEnabled");
        }
      }
    }

    protected override void OnActivated()
    {
      base.OnActivated(); 
      
      // Must stay paired with the removal in OnDeactivated. A new delegate for the same method on
      // the same instance compares equal, so the removal there unsubscribes this handler.
      this.MainView.AutoThumbnailSizeChanged += new EventHandler<EventArgs>(MainView_AutoThumbnailSizeChanged);
    }

    /// <summary>
    /// Invoked when the view is deactivated.
    /// </summary>
    protected override void OnDeactivated()
    {
      base.OnDeactivated();

      this.MainView.AutoThumbnailSizeChanged -= new EventHandler<EventArgs>(MainView_AutoThumbnailSizeChanged);

      // The search text is cleared on leaving, so a search never carries over to the next
      // activation.
      this.SearchQuery = String.Empty;
    }

    protected override void OnItemContextChanged(Object oldValue, Object newValue)
    {
      base.OnItemContextChanged(oldValue, newValue);

      this.ReportPropertyChanged("Title");

      // A new device always starts in the overview. When a view already exists it is replaced by
      // the empty placeholder and loading is flagged until the new query fills it.
      this.IsOverviewEnabled = true;
      this.SwitchToOverview();

      if (this.CurrentCollectionView != null)
      {
        this.IsLoading = true;
        this.CurrentCollectionView = this.emptyCollectionView;
      }

      this.InvalidateQuery(MainBrowsingViewModelBase.UpdateQueryMode.CurrentGroupSelection);
      this.SearchQuery = String.Empty;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      base.OnPropertyChanged(e);

      // Runs when loading finishes in folder mode with a remembered folder. The reloaded groups
      // are new objects, so the folder is matched by its name string.
      if (e.Property.Name == "IsLoading" && !this.IsStackView && !this.IsLoading && (!String.IsNullOrEmpty(this.currentFolderGroupName)))
      {
        if (CurrentCollectionView != null && this.CurrentCollectionView.Groups.Count > 0)
        {
          // Example: if "Rock" is remembered and the reload yields "Jazz" and "Rock", the "Rock"
          // group is chosen. If only "Pop" comes back, the first group is taken and the remembered
          // name becomes "Pop".
          this.currentFolderGroup = this.CurrentCollectionView.Groups.OfType<CollectionViewGroup>().FirstOrDefault(item => item.Name.ToString() == this.currentFolderGroupName);
          if (this.currentFolderGroup == null)
          {
            this.currentFolderGroup = this.CurrentCollectionView.Groups.OfType<CollectionViewGroup>().FirstOrDefault();
            this.currentFolderGroupName = this.currentFolderGroup.Name.ToString();
          }
        }
        else
        {
          // No groups after loading leaves no folder to show, and CurrentFolderCollectionView
          // returns null.
          this.currentFolderGroup = null;
        }

        // Always drops the cached view so the next read builds it from the newly chosen group's
        // items.
        this.currentFolderCollectionView = null;
        ReportPropertyChanged("CurrentFolderCollectionView");
      }
    }
    
    protected override bool IsSearchVisible(IUIMediaItem mediaItem)
    {
      // No item in this view is ever marked as visible to search.
      return false;
    }

    protected override void OnMediaItemViewModeChanged(String oldValue, String newValue)
    {
      base.OnMediaItemViewModeChanged(oldValue, newValue);

      // Leaving Stack mode expects a selected group, which the assertion checks. The cached view
      // is kept when the same group is opened again and reset when the group differs.
      if (newValue != "MediaHub.MediaItemViewMode.Stack")
      {
        Trace.Assert(this.SelectedGroup != null, "this.SelectedGroup should be not null");
        if (!Object.Equals(this.currentFolderGroup, this.SelectedGroup))
          this.currentFolderCollectionView = null;

        this.currentFolderGroup = this.SelectedGroup;
        if (this.currentFolderGroup == null)
        {
          this.currentFolderGroupName = String.Empty;
          this.currentFolderCollectionView = null;
        }
        else
        {
          this.currentFolderGroupName = this.currentFolderGroup.Name.ToString();
        }
      }
    }

    protected override void FilesAdded(IEnumerable<LibraryItemViewModel> newItems)
    {
      base.FilesAdded(newItems);

      // The overview is allowed unless the view has exactly one group. With no view or no groups
      // it stays allowed, and a single folder disables it, which opens that folder directly.
      this.IsOverviewEnabled = (this.CurrentCollectionView == null || this.CurrentCollectionView.Groups == null || (this.CurrentCollectionView.Groups.Count != 1));
    }

    protected override void FilesModified(IList<LibraryItemViewModel> modifiedItems)
    {
      base.FilesModified(modifiedItems);

      this.IsOverviewEnabled = (this.CurrentCollectionView == null || this.CurrentCollectionView.Groups == null || (this.CurrentCollectionView.Groups.Count != 1));
      // Only in Thumbnails mode is the detail view refreshed, so that modified items are shown
      // again.
      if (this.MediaItemViewMode == "MediaHub.MediaItemViewMode.Thumbnails" && this.CurrentDetailCollectionView != null)
        this.CurrentDetailCollectionView.Refresh();
    }

    protected override void FilesDeleted()
    {
      base.FilesDeleted();

      this.IsOverviewEnabled = (this.CurrentCollectionView == null || this.CurrentCollectionView.Groups == null || (this.CurrentCollectionView.Groups.Count != 1));

      if (this.CurrentDetailCollectionView != null)
      {
        // The source collection must be an IList, and its items must implement IMediaItem, or
        // these casts throw.
        IList detailItems = (IList)this.CurrentDetailCollectionView.SourceCollection;
        if (detailItems != null)
        {
          // ToList takes a snapshot first, because removing from the list while enumerating it
          // would invalidate the enumerator.
          foreach (var deletedItem in detailItems.OfType<IUIMediaItem>()
                                          .Where(item => (((IMediaItem)item).IsHidden 
                                                       || ((IMediaItem)item).IsDeleted 
                                                       || ((IMediaItem)item).IsFileRemoved)).ToList())
          {
            detailItems.Remove(deletedItem);
          }
        }
      }
      
      // When the overview is allowed and the folder list shown in Thumbnails mode is left empty,
      // the view falls back to the overview.
      if (this.IsOverviewEnabled && CurrentDetailCollectionView.IsNullOrEmpty() && this.MediaItemViewMode == "MediaHub.MediaItemViewMode.Thumbnails")
        this.SwitchToOverview();
    }

    /// <summary>
    /// When the AutoThumbnailSize dependency property of the MainView control changes, all thumbnails must be resized.
    /// </summary>
    /// <param name="sender">parent control object</param>
    /// <param name="e">Event arguments for this event.</param>
    void MainView_AutoThumbnailSizeChanged(object sender, EventArgs e)
    {
      // Assumes CurrentCollectionView is set while the view is active, since the handler is
      // attached only between activation and deactivation.
      foreach (var item in this.CurrentCollectionView.OfType<LibraryItemViewModel>())
      {
        item.RefreshAutoSizeThumbnails();
      }
    }
          
    private static void PlayMusic()
    {
    }

    protected override void OnQueryFinished()
    {
      base.OnQueryFinished();

      // The same single-group rule is applied when a query completes, so a device with one folder
      // opens that folder directly.
      this.IsOverviewEnabled = (this.CurrentCollectionView == null || this.CurrentCollectionView.Groups == null || (this.CurrentCollectionView.Groups.Count != 1));
    }

    protected override ICollectionView CreateCollectionView(IEnumerable collection, GroupDescription groupDescription)
    {
      ICollectionView newCollectionView = CollectionViewSource.GetDefaultView(collection);

      // A folder grouping is replaced by UPnPFolderGroupDescription; any other description passed
      // in is not added here. RefineGroupDescriptions then gets the view's descriptions.
      if (groupDescription != null && groupDescription is FolderGroupDescription)
        newCollectionView.GroupDescriptions.Add(new UPnPFolderGroupDescription());

      this.RefineGroupDescriptions(newCollectionView.GroupDescriptions);
      return newCollectionView;
    }
        
    #region Commands

		[SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
    public ICommand PlayCommand
    {
      get
      {
        // Each read of PlayCommand builds a new command whose CanExecute always returns true.
        var command = new GenericCommand();
        command.CanExecuteCallback = delegate(Object item)
        {
          return true;
        };
        command.ExecuteCallback = delegate(Object item)
        {
          DeviceMusicClassViewModel.PlayMusic();
        };
        return command;
      }
    }
       
    public override void DefaultAction()
    {
      // In the overview the default action opens the selected folder and does nothing without a
      // selection; in the folder list it runs PlayCommand.
      if (this.IsStackView)
      {
        if (this.SelectedGroup != null)
        {
          this.SwitchToDetailView();
        }
      }
      else
      {
        if (this.PlayCommand.CanExecute(null))
          this.PlayCommand.Execute(null);
      }
    }    
           
    #endregion

    #region IBrowsingExtension implementation

    public bool CanZoom
    {
      get { return true; }
    }
        
    public bool IsZoomVisible
    {
      // Zoom is offered only in the folder overview.
      get { return this.IsStackView; }
    }

    public bool CanChangeMediaItemDisplayMode
    {
      // The display mode cannot be changed and its selector stays hidden; MediaItemDisplayMode
      // only stores what is assigned to it.
      get { return false; }
    }

    public bool IsMediaItemDisplayModesSelectorVisible
    {
      get { return false; }
    }

    public MediaItemDisplayMode MediaItemDisplayMode
    {
      get;
      set;
    }

    #endregion
  }
}
