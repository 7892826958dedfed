/*
 * Groups media items by a UPnPFolderGroupName built from each item's URI, so items in the same
 * directory fall into one group.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Globalization;
using Ellemex.MediaLibrary;

namespace Elnolin.Plugins.DLNA.ViewModels
{
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn"), SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
    public class UPnPFolderGroupDescription : GroupDescription
    {
        /// <summary>
        /// Items that are null or not IUIMediaItem throw instead of being placed in some fallback
        /// group.
        /// </summary>
        public override object GroupNameFromItem(object item, int level, CultureInfo culture)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            var mediaItem = item as IUIMediaItem;
            if (mediaItem == null)
            {
                throw new ArgumentException("Not an IUIMediaItem", "item");
            }

            return new UPnPFolderGroupName(mediaItem.Uri);
        }
    }
}
