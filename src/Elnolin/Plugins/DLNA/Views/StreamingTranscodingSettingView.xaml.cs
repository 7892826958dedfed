/*
 * A settings control whose data context comes from the MEF container by the transcoding view
 * model's contract name. The view model is loaded each time the control raises Loaded, and a
 * button handler closes the popup that hosts the control.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;
using System.Windows;
using Ellemex.Library.Extensions;
using Elnolin.Plugins.DLNA.ViewModels;
using Olymp.Sdk.Interfaces;

namespace Elnolin.Plugins.DLNA.Views
{
    [Export]
    [Export(typeof(IStreamingTranscodingSettingView))]
    public partial class StreamingTranscodingSettingView : UserControl, IStreamingTranscodingSettingView
    {
        public StreamingTranscodingSettingView()
        {
            InitializeComponent();
            this.DataContext = Olymp.Sdk.CompositionHelper.Default.Container.GetExportedValue<Olymp.Sdk.ViewModels.ViewModelBase>(StreamingTranscodingSettingViewModel.ContractName);
            this.Loaded += StreamingTranscodingSettingView_Loaded;
        }

        /// <summary>
        /// Loaded can fire again when the control re-enters the tree, so Load may run more than
        /// once. If the data context is not that view model, nothing happens.
        /// </summary>
        void StreamingTranscodingSettingView_Loaded(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as StreamingTranscodingSettingViewModel;
            if (viewModel != null)
                viewModel.Load();
        }

        /// <summary>
        /// Starting from the nearest StreamingTranscodingSettingView above the clicked element, the
        /// handler walks up logical Parent links and closes the first Popup it meets. The walk ends
        /// without closing anything when a parent is not a FrameworkElement.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = e.OriginalSource as FrameworkElement;
            if (element != null)
            {
                FrameworkElement currentElem = element.TryFindAncestor<StreamingTranscodingSettingView>();
                while (currentElem != null)
                {
                    currentElem = currentElem.Parent as FrameworkElement;

                    if (currentElem is System.Windows.Controls.Primitives.Popup)
                    {
                        var popup = currentElem as System.Windows.Controls.Primitives.Popup;
                        popup.IsOpen = false;
                        break;
                    }
                }
            }
        }
    }
}
