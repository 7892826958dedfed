/*
 * Code-behind for the DLNA options tab, bound to a view model taken from the composition
 * container. The port text box accepts only digits and editing keys, and the port is checked when
 * the box loses focus or Enter is pressed. An invalid port shows a warning dialog that offers to
 * reset it to the default. Pressing Escape sets a flag that skips validation, so reverting and
 * closing never raises the dialog, and the flag is cleared when the tab unloads.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Elnolin.Plugins.DLNA.Resources;
using Elnolin.Plugins.DLNA.ViewModels;
using Olymp.Sdk.Attributes;
using Olymp.Sdk.Dialogs;
using Olymp.Sdk.ViewModels;

namespace Elnolin.Plugins.DLNA.OptionTabs
{
    [ExportOptionTab(7000d)]
    public partial class DLNAOptionTab : OptionTab
    {
        /// <summary>
        /// Set by Escape in the port box, and while set ValidatePort reports the port as valid.
        /// </summary>
        private bool isGlobalRevertKeyPressed;

        public DLNAOptionTab()
        {
            InitializeComponent();
            // If the resolved value is not a DLNAOptionViewModel, ValidatePort skips validation
            // entirely.
            DataContext = Olymp.Sdk.CompositionHelper.Default.Container.GetExportedValue<ViewModelBase>(DLNAOptionViewModel.ContractName);

            Unloaded += self_Unloaded;
        }

        private void self_Unloaded(object sender, RoutedEventArgs e)
        {
            isGlobalRevertKeyPressed = false;
        }

        private void portTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            portTextBox.SelectAll();
        }

        private void portTextBox_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Moves focus into the box as soon as it becomes enabled.
            if (portTextBox.IsEnabled)
                portTextBox.Focus();
        }

        private void portTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // When focus has moved to the RevertAndClose button, validation is skipped so
            // reverting does not raise the invalid-port dialog.
            var focusedElement = System.Windows.Input.FocusManager.GetFocusedElement(
                this.FindParent<OptionDialog>()) as System.Windows.Controls.Primitives.ButtonBase;

            if (focusedElement != null && focusedElement.Name == "RevertAndClose")
                return;

            ValidatePort();
        }

        private bool ValidatePort()
        {
            if (isGlobalRevertKeyPressed)
                return true;

            var viewmodel = DataContext as DLNAOptionViewModel;

            if (viewmodel == null)
                return true;

            if (viewmodel.IsPortValid)
                return true;

            var owner = this.FindParent<Window>();
            var message = string.Format(CultureInfo.CurrentCulture, "{0}\n\n{1}",
                Strings.IDS_PLUGIN_DLNA_MESSAGE_INVALIDPORT_TEXT1, Strings.IDS_PLUGIN_DLNA_MESSAGE_INVALIDPORT_TEXT2);
            var uri = new Uri("pack://application:,,,/MediaHub.Sdk;Component/Resources/Icons/icon_warning_24.png");
            var bitmapFrame = BitmapFrame.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.Default);
            // Cancel is the default result, so dismissing the dialog keeps the invalid value for
            // the user to edit.
            var dialogResult = UXMessageBox.Show(owner, message,
                Strings.IDS_PLUGIN_DLNA_MESSAGE_INVALIDPORT_TITLE,
                MessageBoxButton.OKCancel, bitmapFrame, MessageBoxResult.Cancel);

            if (dialogResult == MessageBoxResult.OK)
            {
                // Deferred at Input priority so the reset runs after the current focus or key
                // handling finishes.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    if (viewmodel != null)
                        viewmodel.Port = DLNAOptionViewModel.DefaultPort;
                }));
            }

            // Whether or not the port was reset, focus returns to the box with its text selected,
            // keeping the user on the field.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                if (portTextBox != null)
                    portTextBox.Focus();

                portTextBox.SelectAll();
            }));

            // False tells portTextBox_KeyDown to block the Enter key.
            return false;
        }

        private void portTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            Trace.Assert(!isGlobalRevertKeyPressed, "Dialog should be closed on Escape.");

            if (e.Key == System.Windows.Input.Key.Escape)
            {
                isGlobalRevertKeyPressed = true;
                return;
            }

            // Numeric keys with Shift and the functional keys from the numeric key pad are the tricky ones
            var isNumericKey = (e.Key >= System.Windows.Input.Key.NumPad0 && e.Key <= System.Windows.Input.Key.NumPad9)
                || (e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None
              && e.Key >= System.Windows.Input.Key.D0 && e.Key <= System.Windows.Input.Key.D9);

            var isControlKey = new[]
            {
                System.Windows.Input.Key.Tab, System.Windows.Input.Key.Delete,
                System.Windows.Input.Key.Back, System.Windows.Input.Key.Left, System.Windows.Input.Key.Right,
                System.Windows.Input.Key.End, System.Windows.Input.Key.Home
            }.Contains(e.Key);

            // Because of the short-circuit, ValidatePort runs only for Enter or Return, and the
            // key passes only when the port is valid.
            var isReturnKey = new[] { System.Windows.Input.Key.Enter, System.Windows.Input.Key.Return }.Contains(e.Key)
              && ValidatePort();

            var isSelectAllControlKeyCombination = e.Key == System.Windows.Input.Key.A
              && e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.Control;

            // Any key not listed is swallowed, so a letter such as X never reaches the box. Escape
            // returned earlier without setting Handled, so it passes through.
            e.Handled = !(isNumericKey || isControlKey || isReturnKey || isSelectAllControlKeyCombination);
        }

        public override bool IsLimited
        {
            // Returns UPnPManagerViewModel.IsUPnPSupported unchanged.
            get { return UPnPManagerViewModel.IsUPnPSupported; }
        }
    }
}
