/*
 * Wraps a DeviceItemViewModel so it can serve as a sidebar item's context. The view model is set
 * once at construction and exposed read-only.
 */
namespace Elnolin.Plugins.DLNA.ViewModels
{
    public class DeviceContentItemContext
    {
        #region Fields

        DeviceItemViewModel viewModel;

        #endregion

        #region Constructors

        public DeviceContentItemContext(DeviceItemViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        #region Property ViewModel

        public DeviceItemViewModel ViewModel
        {
            get { return this.viewModel; }
        }

        #endregion

        #endregion
    }
}
