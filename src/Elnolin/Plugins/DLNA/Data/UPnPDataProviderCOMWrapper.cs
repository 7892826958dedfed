/*
 * Adapts a UPnPDataProvider, which works with Uri objects, to the string-based server provider
 * interface. Incoming strings become Uri instances, and outgoing ones are written back as
 * AbsoluteUri. When dynamic transcode selection is enabled, browsing a folder first writes video
 * and audio transcode types and a device type into the shared CommonSettings instance, based on
 * the requesting client. It then fetches the folder's items from the child provider, counts them,
 * applies the requested paging and returns them through a UPnPDictionaryEnumerator. Disposing the
 * wrapper disposes the child provider it was given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using MediaController.PlayTo;
using NMCoFoundationLib;
using NMMediaServerLib;
using Elnolin.Plugins.DLNA.Helper;
using Olymp.Sdk.Properties;
using Olymp.Sdk.ViewModels;

namespace Elnolin.Plugins.DLNA.Data
{
    public sealed class UPnPDataProviderCOMWrapper : INMMSDataProvider, IDisposable
    {
        /// <summary>
        /// Child provider owned by this wrapper; Dispose releases it and clears the field.
        /// </summary>
        private UPnPDataProvider childDataProvider;

        public UPnPDataProviderCOMWrapper(UPnPDataProvider childDataProvider)
        {
            this.childDataProvider = childDataProvider;
        }

        public string GetRootUri()
        {
            return childDataProvider.GetRootUri().AbsoluteUri;
        }

        public INMMSObjectInfo GetObjectByUri(string bstrUri)
        {
            // The string is parsed as an absolute URI, so a null or relative value throws from the
            // Uri constructor.
            return childDataProvider.GetObjectByUri(new Uri(bstrUri));
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        public INMCFStringVariantDictionaryEnumerator GetSearchDirectoryEnumeratorByFolderUri(
            string bstrDeviceID,
            string bstrUri,
            string bstrUserAgent,
            int dlnaDataTypesFlags,
            string bstrFilter,
            string bstrSortCriteria,
            uint ulStartingIndex,
            uint ulRequestedCount,
            out uint pulNumberReturned,
            out uint pulTotalMatches,
            out bool pbContainerChanged)
        {
            // Detection writes shared settings on each browse request, so the values chosen here
            // stay in effect until the next write.
            if(CommonSettings.Instance.IsDynamicGetTranscodeType == true)
            {
                bool isSupportMp3 = false;
                string deviceModeDesc = "";
                IUPnPManager tahoeUPNPManager;
                // The manager is resolved from the composition container on every call. Without a
                // manager, MP3 support stays false and the description stays empty, which hands
                // the decision to the user agent checks.
                tahoeUPNPManager = Olymp.Sdk.CompositionHelper.Default.Container.GetExportedValue<IUPnPManager>();
                if(tahoeUPNPManager != null)
                {
                    isSupportMp3 = tahoeUPNPManager.IsSupportMP3(bstrDeviceID);
                    deviceModeDesc = tahoeUPNPManager.GetDeviceModeDescription(bstrDeviceID);
                }

                // The device description is checked first against three substrings, in order. The
                // user agent decides only when the description is empty or matches none of the
                // three.
                if(!deviceModeDesc.IsNullOrEmpty())
                {
                    // First match: Mpeg4Avc video, AacIso audio and Type0, regardless of MP3
                    // support.
                    if(deviceModeDesc.Contains("Xbox"))
                    {
                        CommonSettings.Instance.DLNAVideoTranscodeStreamType = DLNAVideoTranscodeStreamType.Mpeg4Avc;
                        CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.AacIso;
                        CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.Type0;
                    }
                    else if(deviceModeDesc.Contains("Samsung"))
                    {
                        CommonSettings.Instance.DLNAVideoTranscodeStreamType = DLNAVideoTranscodeStreamType.Mpeg2Std;
                        // MP3-capable devices get Mpeg1Layer3 audio and all others get Ac3. The
                        // same choice recurs in every default branch below.
                        if(isSupportMp3)
                        {
                            CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Mpeg1Layer3;
                        }
                        else
                        {
                            CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Ac3;
                        }
                        
                        CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.Type5;
                    }
                    else if(deviceModeDesc.Contains("TechniSat"))
                    {
                        // Third match: fixed Mpeg2Std and Mpeg1Layer3, regardless of MP3 support.
                        CommonSettings.Instance.DLNAVideoTranscodeStreamType = DLNAVideoTranscodeStreamType.Mpeg2Std;
                        CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Mpeg1Layer3;
                        CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.Type6;
                    }
                    else if(!bstrUserAgent.IsNullOrEmpty())
                    {
                        // A user agent containing the first marker selects Mpeg1 video. If it also
                        // contains the second marker, the result is Type3 with Mpeg1Layer2 audio;
                        // otherwise it is Type4 with Aac3.
                        if(bstrUserAgent.Contains("Nero-Mobile"))
                        {
                            if(bstrUserAgent.Contains("iOS"))
                            {
                                CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.Type3;
                                CommonSettings.Instance.DLNAVideoTranscodeStreamType = DLNAVideoTranscodeStreamType.Mpeg1;
                                CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Mpeg1Layer2;
                            }
                            else
                            {
                                CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.Type4;
                                CommonSettings.Instance.DLNAVideoTranscodeStreamType = DLNAVideoTranscodeStreamType.Mpeg1;
                                CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Aac3;
                            }
                        }
                        else
                        {
                            // Any other user agent gets the default: Mpeg2Std video, MP3-dependent
                            // audio and Type7.
                            CommonSettings.Instance.DLNAVideoTranscodeStreamType = DLNAVideoTranscodeStreamType.Mpeg2Std;
                            if(isSupportMp3)
                            {
                                CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Mpeg1Layer3;
                            }
                            else
                            {
                                CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Ac3;
                            }
                            CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.Type7;
                        }
                    }
                    else
                    {
                        // The description is present but unmatched, and there is no user agent, so
                        // the same default applies.
                        CommonSettings.Instance.DLNAVideoTranscodeStreamType = DLNAVideoTranscodeStreamType.Mpeg2Std;
                        if(isSupportMp3)
                        {
                            CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Mpeg1Layer3;
                        }
                        else
                        {
                            CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Ac3;
                        }
                        CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.Type7;
                    }
                }
                else if(!bstrUserAgent.IsNullOrEmpty())
                {
                    if(bstrUserAgent.Contains("Nero-Mobile"))
                    {
                        if(bstrUserAgent.Contains("iOS"))
                        {
                            CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.Type3;
                            CommonSettings.Instance.DLNAVideoTranscodeStreamType = DLNAVideoTranscodeStreamType.Mpeg1;
                            CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Mpeg1Layer2;
                        }
                        else
                        {
                            CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.Type4;
                            CommonSettings.Instance.DLNAVideoTranscodeStreamType = DLNAVideoTranscodeStreamType.Mpeg1;
                            CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Aac3;
                        }
                    }
                    else
                    {
                        CommonSettings.Instance.DLNAVideoTranscodeStreamType = DLNAVideoTranscodeStreamType.Mpeg2Std;
                        if(isSupportMp3)
                        {
                            CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Mpeg1Layer3;
                        }
                        else
                        {
                            CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Ac3;
                        }
                        CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.Type7;
                    }
                }
                else
                {
                    // Neither a description nor a user agent is available, so the Type7 default
                    // applies. For example, with no manager and an empty user agent the result is
                    // Mpeg2Std and Ac3, because MP3 support stays false.
                    CommonSettings.Instance.DLNAVideoTranscodeStreamType = DLNAVideoTranscodeStreamType.Mpeg2Std;
                    if(isSupportMp3)
                    {
                        CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Mpeg1Layer3;
                    }
                    else
                    {
                        CommonSettings.Instance.DLNAAudioTranscodeStreamType = DLNAAudioTranscodeStreamType.Ac3;
                    }
                    CommonSettings.Instance.DLNACurrentDeviceType = DLNADeviceType.Type7;
                }
            }

            // The child receives the parsed folder URI and the type flags and reports whether the
            // container changed. Paging is done here, not by the child.
            IEnumerable<UPnPData> list = childDataProvider.GetSearchDirectoryEnumeratorByFolderUri(new Uri(bstrUri), dlnaDataTypesFlags, out pbContainerChanged);
            // The total is counted before paging, so it covers every match rather than just the
            // page.
            pulTotalMatches = (uint)list.Count();

            // A zero start index begins at the first item.
            if (ulStartingIndex > 0)
            {
                list = list.Skip((int)ulStartingIndex);
            }

            // A requested count of zero sets no limit and returns everything from the start index
            // on. For example, 25 items with start 20 and count 10 give a total of 25 and 5
            // returned.
            if (ulRequestedCount > 0)
            {
                list = list.Take((int)ulRequestedCount);
            }
            // Count() enumerates the paged sequence, and the enumerator built next enumerates it
            // again.
            pulNumberReturned = (uint)list.Count();
            return new UPnPDictionaryEnumerator(list);
        }

        [SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "0#")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "bstr")]
        public string[] GetSearchDirectoryUrisForUri(string bstrUri)
        {
            // Each URI from the child is returned as its absolute string.
            return childDataProvider.GetSearchDirectoryUrisForUri(new Uri(bstrUri)).Select(u => u.AbsoluteUri).ToArray();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool isDisposing)
        {
            // Clearing the field makes any second Dispose call do nothing.
            if (isDisposing && null != childDataProvider)
            {
                childDataProvider.Dispose();
                childDataProvider = null;
            }
        }
    }
}
