/*
 * Code-behind for a grouped overview whose selectable entries are CollectionViewGroup objects,
 * kept in step with the view model's selected groups. On Loaded it restores the stored groups into
 * the control and subscribes to the view model's IsQueryRunning value through a PropertyBinding
 * held in isQueryRunning. Unloaded detaches and disposes that binding, so it lives only while the
 * control is loaded. Selection changes, and every time a query stops running, push the control's
 * selected groups back to the view model. A double-click on an item or the Return key runs the
 * view model's default action, and focus landing on the list itself is moved to the selected
 * item's container.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary;
using Olymp.Sdk.List;
using Olymp.Sdk.ViewModels;

namespace Elnolin.Plugins.DLNA.Views
{
    /// <summary>
    /// Interaction logic for DeviceMediaItemOverview.xaml
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "PropertyBinding.Dispose() called on Unloaded event.")]
    public partial class DeviceMediaItemOverview : UserControl
    {
        #region Constructors

        public DeviceMediaItemOverview()
        {
            InitializeComponent();

            Loaded += self_Loaded;
            Unloaded += self_Unloaded;
            GotFocus += self_GotFocus;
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

        #region Fields
        
        /// <summary>
        /// Created on each Loaded, then disposed and cleared on Unloaded, so it is null while the
        /// control is unloaded.
        /// </summary>
        private Ellemex.Library.PropertyBinding<bool> isQueryRunning;

        #endregion

        #region Events

        #region self Loaded

        private void self_Loaded(object sender, RoutedEventArgs e)
        {
            // selectedGroups stays null when there is no view model, and IsNullOrEmpty then skips
            // the restore.
            var selectedGroups = ViewModel != null ? ViewModel.SelectedGroups : null;

            if (!selectedGroups.IsNullOrEmpty())
            {
                contentView.SetSelectedItemCollection(selectedGroups);
            }
            
            // nameof yields the constant property name, so this line does not read
            // ViewModel.IsQueryRunning itself.
            isQueryRunning = new Ellemex.Library.PropertyBinding<bool>(ViewModel, nameof(ViewModel.IsQueryRunning));
            isQueryRunning.ValueChanged += isQueryRunning_ValueChanged;
        }

        #endregion

        #region self Unloaded

        private void self_Unloaded(object sender, RoutedEventArgs e)
        {
            if (isQueryRunning != null)
            {
                isQueryRunning.ValueChanged -= isQueryRunning_ValueChanged;
                isQueryRunning.Dispose();
                isQueryRunning = null;
            }
        }

        private void self_GotFocus(object sender, RoutedEventArgs e)
        {
            // GotFocus is a bubbling routed event, so it also fires when a child gains focus.
            // Focus is handed to the item's container only when the list itself holds keyboard
            // focus and has a selection, and nothing happens when no container comes back.
            if (contentView == Keyboard.FocusedElement && contentView.Items.Count > 0 && contentView.SelectedItem != null)
            {
                var container = contentView.ContainerFromItem(contentView.SelectedItem);
                
                if (container != null)
                {
                    Keyboard.Focus(container);
                }
            }
        }

        #endregion

        #region isQueryRunning ValueChanged

        private void isQueryRunning_ValueChanged(object sender, Ellemex.Library.PropertyChangedEventArgs<bool> e)
        {
            // A change of NewValue to false means the query has finished, and the control's
            // current selection is written back to the view model.
            if (!e.NewValue)
            {
                SetSelectedItems();
            }
        }

        #endregion

        #region contentView

        private void contentView_SelectionChanged(object sender, EventArgs e)
        {
            SetSelectedItems();
        }

        private void contentView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as FrameworkElement;

            if (source == null)
            {
                return;
            }

            if (source.TryFindAncestor<CheckBox>() != null)
            {
                return;
            }

            // Here the ancestor searched for is the Olymp.Sdk.List ListBoxItem, not the WPF
            // ListBoxItem used by the other views.
            if (source.TryFindAncestor<Olymp.Sdk.List.ListBoxItem>() == null)
            {
                return;
            }

            DefaultAction();
        }

        private void contentView_KeyDown(object sender, KeyEventArgs e)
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
            if (IsLoaded && ViewModel != null)
            {
                ViewModel.SetSelectedGroups(contentView.SelectedItems.OfType<CollectionViewGroup>().ToList());
            }
        }

        #endregion
    }
}
