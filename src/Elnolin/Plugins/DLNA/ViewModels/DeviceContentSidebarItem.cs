/*
 * A sidebar entry for one content category of a device that mirrors an item count from the main
 * view model registered under its view mode. At construction it looks that view model up through
 * the composition container. If the result is a MainViewModelBase, it binds its own ItemsCount
 * dependency property to the ItemsCount of that view model's ContentViewModel. The device view
 * model is reached through the DeviceContentItemContext passed as item context. The automation id
 * is built from the parent's id and this item's position among its siblings.
 */
namespace Elnolin.Plugins.DLNA.ViewModels
{
    using Ellemex.Framework.SmmContracts.MediaLibrary;
    using Olymp.Sdk;
    using Olymp.Sdk.ViewModels;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Represents a class for SidebarItem which is only used for device sidebarItem.
    /// </summary>
    public class DeviceContentSidebarItem : SidebarItem
    {
        /// <summary>
        /// Registered as a dependency property so ItemsCount can be the target of a binding; until
        /// a binding supplies a value it reads as the int default, 0.
        /// </summary>
        public static readonly DependencyProperty ItemsCountProperty =
             DependencyProperty.Register("ItemsCount", typeof(int), typeof(DeviceContentSidebarItem));

        public DeviceContentSidebarItem(string sidebarTitle, string icon, string viewMode, DeviceContentItemContext viewModel)
            : base(icon, viewMode, viewModel)
        {
            this.SidebarTitle = sidebarTitle;
            // The view mode string acts as the contract name. If no export exists, or it is not a
            // MainViewModelBase, no binding is set and ItemsCount stays at its default.
            var vm = CompositionHelper.Default.Container.GetExportedValueOrDefault<ViewModelBase>(viewMode) as MainViewModelBase;
            if (vm != null)
            {
                 Binding ItemsCountBinding = new Binding("ItemsCount")
                 {
                     Source = vm.ContentViewModel
                 };
                 BindingOperations.SetBinding(this, DeviceContentSidebarItem.ItemsCountProperty, ItemsCountBinding);
            }
        }

        /// <summary>
        /// Gets or sets the MediaKinds.
        /// </summary>
        public IEnumerable<MediaKind> MediaKinds { get; set; }

        #region Property CurrentDeviceItemViewModel

        /// <summary>
        /// Gets the value of CurrentDeviceItemViewModel Property.
        /// </summary>
        public DeviceItemViewModel CurrentDeviceItemViewModel
        {
            get 
            {
                // Returns null when the item context is missing or of another type, instead of
                // throwing.
                var deviceViewModel = ItemContext as DeviceContentItemContext;
                if (deviceViewModel == null) 
                {
                    return null;
                }

                return deviceViewModel.ViewModel; 
            }

        }

        #endregion

        #region Property ItemsCount

        /// <summary>
        /// Gets or sets the value of ItemsCount Property.
        /// </summary>
        public int ItemsCount
        {  
            get
            {  
                return (int) GetValue(ItemsCountProperty);  
            }  
            set 
            {  
                SetValue(ItemsCountProperty, value);  
            }  
        }  

        #endregion

        #region Property AutomationId

        /// <summary>
        /// Gets the value of AutomationId Property.
        /// </summary>
        public override string AutomationId
        {
          get
          {
              // IndexOf gives this item's position among its siblings; for example, parent id
              // "Sidebar.X" and index 1 give "Sidebar.X.1". Parent must be set before this is
              // read.
              int index = this.Parent.Items.IndexOf( this );
              return string.Format( CultureInfo.InvariantCulture, 
                                      "{0}.{1}", Parent.AutomationId, index );
          }
        }

        #endregion
    }
}
