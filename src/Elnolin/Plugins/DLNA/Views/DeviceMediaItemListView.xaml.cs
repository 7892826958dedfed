/*
 * Code-behind for a list of media items that keeps the list control's selection in step with the
 * view model's selection and passes activation to the view model. The view model is whatever
 * DataContext holds, read through ViewModel and treated as absent when it is not a
 * MainBrowsingViewModelBase. On Loaded the first stored selected item is put back into the list.
 * After that, each selection change writes the control's items back, and a double-click on an item
 * or the Return key runs the view model's default action.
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
    /// Interaction logic for DeviceMediaItemListView.xaml
    /// </summary>
    public partial class DeviceMediaItemListView : UserControl
    {
        #region Constructors

        public DeviceMediaItemListView()
        {
            Trace.SetMark(GetType().FullName + " (.ctor)");

            InitializeComponent();

            Loaded += self_Loaded;
            Unloaded += self_Unloaded;
        }

        #endregion

        #region Properties

        #region ViewModel

        /// <summary>
        /// Null when DataContext is unset or of another type, so every caller checks it before use.
        /// </summary>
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
            if (ViewModel != null && !ViewModel.SelectedItems.IsNullOrEmpty())
            {
                // Only the first stored item is restored, because SelectedItem holds a single item
                // even when the view model keeps several.
                contentView.SelectedItem = ViewModel.SelectedItems.Cast<IUIMediaItem>().First();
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

            // A double-click inside a CheckBox is ignored, so toggling a checkbox does not also
            // start the default action; clicks outside any ListBoxItem, such as on empty space,
            // are ignored too.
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
            // Selection changes raised while the control is not loaded are dropped; items that are
            // not IUIMediaItem are filtered out by OfType rather than causing an error.
            if (IsLoaded && ViewModel != null)
            {
                ViewModel.SetSelectedItems(contentView.SelectedItems.OfType<IUIMediaItem>().ToList());
            }
        }

        #endregion
    }
}
