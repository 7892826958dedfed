// Stand-in for the host base library's extension methods (Ellemex.Library.Extensions): a collection view
// of an enum's values, moving a view's current item, finding an element's ancestor, and whether a
// sequence is empty.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Ellemex.Library.Extensions
{
    public static class ExtensionMethods
    {
        /// <summary>A view of the values of the enum type, in their declared order, the first one current.</summary>
        public static ICollectionView CreateViewFromEnum(this Type enumType)
        {
            return new EnumView(Enum.GetValues(enumType).Cast<object>().ToArray());
        }

        /// <summary>Makes the item current, or the first item when the view doesn't hold it.</summary>
        public static void MoveCurrentToItemOrFirst(this ICollectionView view, object item)
        {
            if (!view.MoveCurrentTo(item))
            {
                view.MoveCurrentToFirst();
            }
        }

        /// <summary>True when the sequence is null or holds nothing.</summary>
        public static bool IsNullOrEmpty(this IEnumerable source)
        {
            return source == null || !source.GetEnumerator().MoveNext();
        }

        /// <summary>The nearest visual ancestor of the type, or null.</summary>
        public static T TryFindAncestor<T>(this DependencyObject element) where T : DependencyObject
        {
            for (DependencyObject current = element == null ? null : VisualTreeHelper.GetParent(element); current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is T found)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>A view over a fixed list of values that keeps a current item; it neither filters, sorts nor groups.</summary>
        private sealed class EnumView : ICollectionView
        {
            private readonly object[] items;
            private int position;

            public EnumView(object[] items)
            {
                this.items = items;
                position = items.Length > 0 ? 0 : -1;
            }

            public event CurrentChangingEventHandler CurrentChanging;

            public event EventHandler CurrentChanged;

            public event NotifyCollectionChangedEventHandler CollectionChanged
            {
                add { }
                remove { }
            }

            public CultureInfo Culture { get; set; }

            public IEnumerable SourceCollection => items;

            public Predicate<object> Filter
            {
                get { return null; }
                set { throw new NotSupportedException(); }
            }

            public bool CanFilter => false;

            public SortDescriptionCollection SortDescriptions => SortDescriptionCollection.Empty;

            public bool CanSort => false;

            public bool CanGroup => false;

            public ObservableCollection<GroupDescription> GroupDescriptions => null;

            public ReadOnlyObservableCollection<object> Groups => null;

            public bool IsEmpty => items.Length == 0;

            public object CurrentItem => position >= 0 && position < items.Length ? items[position] : null;

            public int CurrentPosition => position;

            public bool IsCurrentAfterLast => position >= items.Length;

            public bool IsCurrentBeforeFirst => position < 0;

            public bool Contains(object item) => Array.IndexOf(items, item) >= 0;

            public void Refresh()
            {
            }

            public IDisposable DeferRefresh() => new Deferral();

            public bool MoveCurrentToFirst() => MoveCurrentToPosition(0);

            public bool MoveCurrentToLast() => MoveCurrentToPosition(items.Length - 1);

            public bool MoveCurrentToNext() => position < items.Length && MoveCurrentToPosition(position + 1);

            public bool MoveCurrentToPrevious() => position >= 0 && MoveCurrentToPosition(position - 1);

            public bool MoveCurrentTo(object item) => MoveCurrentToPosition(Array.IndexOf(items, item));

            public bool MoveCurrentToPosition(int newPosition)
            {
                newPosition = Math.Max(-1, Math.Min(items.Length, newPosition));
                if (newPosition != position)
                {
                    var changing = new CurrentChangingEventArgs();
                    CurrentChanging?.Invoke(this, changing);
                    if (changing.Cancel)
                    {
                        return false;
                    }
                    position = newPosition;
                    CurrentChanged?.Invoke(this, EventArgs.Empty);
                }
                return position >= 0 && position < items.Length;
            }

            public IEnumerator GetEnumerator() => items.GetEnumerator();

            private sealed class Deferral : IDisposable
            {
                public void Dispose()
                {
                }
            }
        }
    }
}
