/*
 * Presents a sequence of UPnPData items through the server's string-keyed enumerator interface.
 * Each entry's key is the item's SourceUri and its value is the item itself. GetKey and GetValue
 * are readable only after MoveNext has returned true. Before the first MoveNext, or after it
 * returns false, they throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NMCoFoundationLib;
using System.Diagnostics.CodeAnalysis;

namespace Elnolin.Plugins.DLNA.Data
{
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
    public class UPnPDictionaryEnumerator : INMCFStringVariantDictionaryEnumerator
    {
        #region INMCFStringVariantDictionaryEnumerator Members

        public UInt32 Count { get; private set; }
        private IEnumerator<UPnPData> dataEnumerator;
        /// <summary>
        /// True only while the last MoveNext left the enumerator on an item.
        /// </summary>
        private Boolean isCanRead;

        public UPnPDictionaryEnumerator(IEnumerable<UPnPData> itemList)
        {
            if (null == itemList)
            {
                throw new ArgumentNullException("itemList");
            }
            dataEnumerator = itemList.GetEnumerator();
            // Count enumerates the whole sequence once at construction, separately from
            // dataEnumerator.
            Count = (UInt32)itemList.Count();
        }

        public String GetKey()
        {
            if (!isCanRead)
            {
                throw new InvalidOperationException();
            }
            return dataEnumerator.Current.SourceUri;
        }

        public Object GetValue()
        {
            if (!isCanRead)
            {
                throw new InvalidOperationException();
            }
            return dataEnumerator.Current;
        }

        public Boolean MoveNext()
        {
            isCanRead = dataEnumerator.MoveNext();
            return isCanRead;
        }
        #endregion
    }
}
