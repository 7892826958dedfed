/*
 * Code-behind for a thumbnail view of media items that uses single selection when loaded,
 * restoring the view model's SelectedItem instead of a list. ViewModel reads DataContext and is
 * null when it is not a MainBrowsingViewModelBase. After loading, each selection change sends the
 * control's IUIMediaItem entries to the view model, and a double-click on an item or the Return
 * key triggers the view model's default action.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Ellemex.Library.Diagnostics;
using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary;
using Olymp.Sdk.List;
using Olymp.Sdk.ViewModels;

namespace Elnolin.Plugins.DLNA.Views
{
    /// <summary>
    /// Interaction logic for DeviceMediaItemThumbnail.xaml
    /// </summary>
    public partial class DeviceMediaItemThumbnail : UserControl
    {
        #region Constructors

        public DeviceMediaItemThumbnail()
        {
            Trace.SetMark(GetType().FullName + " (.ctor)");

            InitializeComponent();

            Loaded += self_Loaded;
            Unloaded += self_Unloaded;
        }

        #endregion

        #region Properties

        #region ViewModel

        private MainBrowsingViewModelBase ViewModel
        {
            get { return DataContext as MainBrowsingViewModelBase; }
        }

        #endregion

        #endregion

        #region Events

        #region self Loaded

        private void self_Loaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                // CollapseSelection runs before SelectedItem is read, so the value restored into
                // the control is the one present after that call.
                ViewModel.CollapseSelection();

                contentView.SelectedItem = ViewModel.SelectedItem;
            }
        }

        #endregion

        #region self Unloaded

        private void self_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        #region ContentView

        private void ContentView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetSelectedItems();
        }

        private void ContentView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as FrameworkElement;

            if (source == null)
            {
                return;
            }

            // Clicks within a CheckBox or outside any ListBoxItem return early, so only a
            // double-click on an item body starts the default action.
            if (source.TryFindAncestor<CheckBox>() != null)
            {
                return;
            }

            if (source.TryFindAncestor<System.Windows.Controls.ListBoxItem>() == null)
            {
                return;
            }

            DefaultAction();
        }

        private void ContentView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                DefaultAction();
            }
        }

        #endregion

        #endregion

        #region Methods
        
        private void DefaultAction()
        {
            if (ViewModel != null)
            {
                ViewModel.DefaultAction();
            }
        }

        private void SetSelectedItems()
        {
            // The IsLoaded check drops selection changes raised before loading, and OfType skips
            // items that are not IUIMediaItem.
            if (IsLoaded && ViewModel != null)
            {
                ViewModel.SetSelectedItems(contentView.SelectedItems.OfType<IUIMediaItem>().ToList());
            }
        }

        #endregion
    }
}
