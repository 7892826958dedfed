/*
 * Walks up the visual tree from an element's parent and returns the first ancestor of type T, or
 * null if the root is reached first.
 */
using System.Windows;
using System.Windows.Media;

namespace Elnolin.Plugins.DLNA.OptionTabs
{
    static class FrameworkElementExtensions
    {
        public static T FindParent<T>(this DependencyObject self) where T : DependencyObject
        {
            var currentNode = self;

            do
            {
                // The starting element itself is never tested, only its ancestors.
                currentNode = VisualTreeHelper.GetParent(currentNode);
                if (currentNode == null)
                    return null;
            }
            while (!(currentNode is T));

            return (T)currentNode;
        }
    }
}
