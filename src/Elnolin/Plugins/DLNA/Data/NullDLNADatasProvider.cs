/*
 * Implements the data provider interface with no content: each lookup returns null, and the search
 * returns a null enumerator with zero counts and no container change.
 */
using System;
using NMCoFoundationLib;
using NMMediaServerLib;

namespace Elnolin.Plugins.DLNA.Data
{
    class NullDLNADatasProvider : INMMSDataProvider
    {
        public String GetRootUri()
        {
            return null;
        }

        public INMMSObjectInfo GetObjectByUri(String bstrUri)
        {
            return null;
        }

        public INMCFStringVariantDictionaryEnumerator GetSearchDirectoryEnumeratorByFolderUri(
            String bstrDeviceID,
            String bstrUri,
            String bstrUserAgent,
            Int32 dlnaDataType,
            String bstrFilter,
            String bstrSortCriteria,
            UInt32 ulStartingIndex,
            UInt32 ulRequestedCount,
            out  UInt32 pulNumberReturned,
            out  UInt32 pulTotalMatches,
            out  Boolean pbContainerChanged)
        {
            pulNumberReturned = 0;
            pulTotalMatches = 0;
            pbContainerChanged = false;
            return null;
        }

        public String[] GetSearchDirectoryUrisForUri(String bstrUri)
        {
            // Returns a zero-length array rather than null, unlike the other lookups.
            return new string[0];
        }
    }
}
