using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Collections.Generic;

using Olymp.Sdk.ViewModels;
using Olymp.Sdk.Attributes;
using Ellemex.MediaLibrary;
using Ellemex.Library;
using Ellemex.Framework.MediaLibrary;

using Elnolin.Plugins.DLNA.Views;


namespace Elnolin.Plugins.DLNA.ViewModels
{
  /// <summary>
  /// Represents the DLNA Device browsing mode combining photos and videos as well as a folder structure.
  /// </summary>
  [Export]
  [Export("ContentType.DeviceImageVideo", typeof(ISearchResultViewModel))]
  [ExportViewModel("UPnPViewModes.UPnPDeviceImageVideoLibrary")]
  public class DeviceImageVideoLibraryViewModel : MainViewModelBase
  {
    /// <summary>
    /// Starts at All so that OnLoaded can move the grouping view's current item to it before the
    /// change handler is attached.
    /// </summary>
    ImageVideoFilterModes currentGroupingMode = ImageVideoFilterModes.All;
    PropertyBinding<bool> contentIsLoading;
    PropertyBinding<String> contentTitle;

    ICollectionView mediaItemsGroupingModes;

    /// <summary>
    /// Constructs an instance of this class.
    /// </summary>
    public DeviceImageVideoLibraryViewModel()
    {
      this.ContentViewMode = "UPnPViewModes.UPnPDeviceImageVideoClass";

      // Mirrors the content view model's IsLoading onto this view model, so the browsing view
      // shows loading while the inner class view loads.
      contentIsLoading = new PropertyBinding<bool>(this, "ContentViewModel.IsLoading");
      contentIsLoading.ValueChanged += delegate(Object sender, PropertyChangedEventArgs<bool> e)
      { 
        this.IsLoading = e.NewValue;
      };

      // Title is only forwarded: a change in the content view model's title just raises Title
      // here, and the getter reads the bound value.
      contentTitle = new PropertyBinding<string>(this, "ContentViewModel.Title");
      contentTitle.ValueChanged += delegate(Object sender, PropertyChangedEventArgs<string> e)
      {
        base.ReportPropertyChanged("Title"); 
      };
    }
    
    /// <summary>
    /// Only a real change of the selected filter reloads the items, so selecting the same mode
    /// again does not query the device again.
    /// </summary>
    void MediaItemsGroupingModes_CurrentChanged(object sender, EventArgs e)
    {
      ImageVideoFilterModes newMode = (ImageVideoFilterModes)this.mediaItemsGroupingModes.CurrentItem;
      if (this.currentGroupingMode != newMode)
      {
        this.currentGroupingMode = newMode;
        CheckForUpdateItems();
      }
    }

    protected override string ContentType
    {
      get { return "ContentType.DeviceImageVideo"; }
    }
        
    /// <summary>
    /// Gets the title to display for the class view.
    /// </summary>
    public override string Title
    {
      // Returns null once Dispose has released the binding.
      get { return contentTitle == null ? null : contentTitle.Value; } 
    }

    protected override LibraryAdapter LibraryAdapter
    {
      get { return MediaLibraries.DeviceLibrary; }
    }

    /// <summary>
    /// Gets the value indicating whether the sidebar is rendered visible. This property is always true.
    /// </summary>
    public override bool IsSidebarVisible
    {
      get { return true; }
    }

    /// <summary>
    /// Gets a value indicating whether this view model host a browsing view. This property always returns true.
    /// </summary>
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

    /// <summary>
    /// The order here is the order the All, Photos and Videos filter entries appear in the view.
    /// </summary>
    static IEnumerable<ImageVideoFilterModes> DeviceGroupingModes
    {
      get
      {
        yield return ImageVideoFilterModes.All;
        yield return ImageVideoFilterModes.Photos;
        yield return ImageVideoFilterModes.Videos;
      }
    }

    /// <summary>
    /// Gets the collection of grouping views
    /// </summary>
    public IEnumerable MediaItemsGroupingModes
    {
      get
      {
        return mediaItemsGroupingModes;
      }
    }

    /// <summary>
    /// Initializes collections and data on first time loading
    /// </summary>
    protected override void OnLoaded()
    {
      base.OnLoaded();

      // The default view of the enumerable supplies the current-item tracking that the filter
      // selector drives.
      this.mediaItemsGroupingModes = CollectionViewSource.GetDefaultView(DeviceGroupingModes);
      // Moving to the current mode before subscribing keeps this initial selection from triggering
      // CheckForUpdateItems.
      this.mediaItemsGroupingModes.MoveCurrentTo(this.currentGroupingMode);

      this.mediaItemsGroupingModes.CurrentChanged += new EventHandler(this.MediaItemsGroupingModes_CurrentChanged);

      // Raised because the collection view is created here rather than in the constructor, so
      // earlier bindings saw null.
      base.ReportPropertyChanged("MediaItemsGroupingModes");
    }

    protected override void OnItemContextChanged(Object oldValue, Object newValue)
    {
      base.OnItemContextChanged(oldValue, newValue);

      // Only a device context is passed down to the content view model; other contexts stay with
      // this view model.
      if (this.ItemContext is DeviceContentItemContext)
      {
        this.ContentViewModel.ItemContext = newValue;
      }
    }

    /// <summary>
    /// Releases the unmanaged resources and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing"><see langword="true"/> to release both managed and unmanaged resources; <see langword="false"/> to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);

      if (contentIsLoading != null) { contentIsLoading.Dispose(); contentIsLoading = null; }
      if (contentTitle != null) { contentTitle.Dispose(); contentTitle = null; }
    }

    /// <summary>
    /// Does nothing unless the content view model is the image/video class view and the context is
    /// a device context; both are needed to run the filtered update.
    /// </summary>
    void CheckForUpdateItems()
    {
      DeviceImageVideoClassViewModel contentViewModel = ContentViewModel as DeviceImageVideoClassViewModel;
      DeviceContentItemContext itemContext = ItemContext as DeviceContentItemContext;

      if (contentViewModel != null && itemContext != null)
      {
        contentViewModel.UpdateItemsByGroupingMode(itemContext, this.currentGroupingMode);
      }
    }

    public override ICommand OverviewCommand
    {
      get
      {
        // Uses the content view model's overview command when one is hosted, and falls back to the
        // base command when there is none or it is this instance itself, which would otherwise
        // recurse.
        if (this.ContentViewModel != null && (!Object.ReferenceEquals(this, this.ContentViewModel)))
          return this.ContentViewModel.OverviewCommand;
        else
          return base.OverviewCommand;
      }
    }
  }
}
