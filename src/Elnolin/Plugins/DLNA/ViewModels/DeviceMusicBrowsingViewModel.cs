using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows;

using Olymp.Sdk.ViewModels;
using Olymp.Sdk.Attributes;
using Ellemex.MediaLibrary;
using Ellemex.Library;
using Ellemex.Framework.MediaLibrary;

using Elnolin.Plugins.DLNA.Views;


namespace Elnolin.Plugins.DLNA.ViewModels
{
  /// <summary>
  /// Browsing host for device music; it hosts the music class view model and forwards its loading
  /// state and title.
  /// </summary>
  [Export]
  [Export("ContentType.DeviceMusic", typeof(ISearchResultViewModel))]
  [ExportViewModel("UPnPViewModes.UPnPDeviceMusicBrowsing")]
  public class DeviceMusicBrowsingViewModel : MainViewModelBase
  {
    PropertyBinding<bool> contentIsLoading;
    PropertyBinding<String> contentTitle;
    
    /// <summary>
    /// Constructs an instance of this class.
    /// </summary>
    public DeviceMusicBrowsingViewModel()
    {
      this.ContentViewMode = "UPnPViewModes.UPnPDeviceMusicClass";

      // Mirrors the content view model's IsLoading onto this view model, ignoring changes whose
      // sender is this instance.
      contentIsLoading = new PropertyBinding<bool>(this, "ContentViewModel.IsLoading");
      contentIsLoading.ValueChanged += delegate(Object sender, PropertyChangedEventArgs<bool> e)
      {
        if (!Object.ReferenceEquals(sender, this))
        {
          this.IsLoading = e.NewValue;
        }
      };

      // Raises Title when the content view model's title changes; the getter reads the bound
      // value, and self-sent changes are ignored.
      contentTitle = new PropertyBinding<string>(this, "ContentViewModel.Title");
      contentTitle.ValueChanged += delegate(Object sender, PropertyChangedEventArgs<string> e)
      {
        if (!Object.ReferenceEquals(sender, this))
        {
          base.ReportPropertyChanged("Title"); 
        }
      };
    }
     
    protected override string ContentType
    {
      get { return "ContentType.DeviceMusic"; }
    }
      
    /// <summary>
    /// Gets the title to display for the class view.
    /// </summary>
    public override string Title
    {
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
    /// Initializes collections and data on first time loading
    /// </summary>
    protected override void OnLoaded()
    {
      base.OnLoaded();
    }

    /// <summary>
    /// Hands a device context on to the music class view model, which queries that device; the
    /// base handling of item context changes does not run for this view model.
    /// </summary>
    protected override void OnItemContextChanged(Object oldValue, Object newValue)
    {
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
  }
}
