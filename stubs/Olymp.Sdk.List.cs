// Stand-in for the host SDK's list controls (Olymp.Sdk.List): the list box the browsing views show
// their groups and items in, and its item container.
using System.Collections;
using System.Windows;

namespace Olymp.Sdk.List
{
    /// <summary>A list box whose items are held in the SDK's own item containers.</summary>
    public class ListBox : System.Windows.Controls.ListBox
    {
        /// <summary>Selects exactly the given items.</summary>
        public void SetSelectedItemCollection(IEnumerable items)
        {
            SetSelectedItems(items);
        }

        /// <summary>The container of the item, or null while none is generated for it.</summary>
        public ListBoxItem ContainerFromItem(object item)
        {
            return ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ListBoxItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is ListBoxItem;
        }
    }

    /// <summary>The container of one item of the SDK's list box.</summary>
    public class ListBoxItem : System.Windows.Controls.ListBoxItem
    {
    }
}
