/*
 * Picks which DIDL-Lite resource of a media item a UPnP client device should be sent, and reads
 * item details from the DIDL data. FindBestDidlObjectResourceForDevice drives the choice in three
 * steps. It keeps only resources whose URI host is the local address sharing a subnet with the
 * device, and it drops DLNA thumbnail resources. When transcoding is on, it prefers transcoded
 * JPEG or LPCM resources, using the protocolInfo tests and GetSize. GetDuration and GetMediaKind
 * read the res@duration attribute and the upnp:class property, and the DEBUG-only DebugProperties
 * overloads walk properties and resources without producing output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using NMMediaServerLib;
using NMUPnPServicesLib;
using Ellemex.Framework.SmmBasics.Helper;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace MediaController.PlayTo.DLNA
{
  /// <summary>
  /// Holds no state; every member works on the COM DIDL objects passed in, with attribute keys
  /// taken from the constants below.
  /// </summary>
  internal static class DidlHelper
  {
    /// <summary>
    /// Keys for the COM lookups: upnp:class is read with GetPropertyById on the item, while the
    /// res@ keys are read with GetAttributeById on its resources.
    /// </summary>
    private const string upnpClassKey = "upnp:class";
    private const string protocolKey = "res@protocolInfo";
    private const string resolutionKey = "res@resolution";
    private const string durationKey = "res@duration";

    [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "u")]
    [Conditional("DEBUG")]
    internal static void DebugProperties(INMUPnPDidlObjectResource didlObjectResource)
    {
      if (didlObjectResource == null)
        return;

      var uri = didlObjectResource.GetResourceUri();

      var attributeCount = didlObjectResource.GetAttributeCount();
      for (int i = 0; i < attributeCount; i++)
      {
        string attributeId;
        string attributeValue;
        didlObjectResource.GetAttribute(i, out attributeId, out attributeValue);
      }
    }

    [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "r")]
    [Conditional("DEBUG")]
    internal static void DebugProperties(IEnumerable<INMUPnPDidlObjectResource> didlObjectResources, string header = "")
    {        
        var count = 0;
      foreach (var didlObjectResource in didlObjectResources)
      {        
          count++;
      }
    }

    [Conditional("DEBUG")]
    internal static void DebugProperties(INMUPnPDidlObject didlObject, string header = "")
    {
      if (didlObject == null)
        return;
      
      {
        var count = didlObject.GetPropertyCount();
        for (int i = 0; i < count; i++)
        {
          string attributeId;
          string attributeValue;
          didlObject.GetProperty(i, out attributeId, out attributeValue);
        }
      }

      {
        var count = didlObject.GetResourceCount();
        for (int i = 0; i < count; i++)
        {
          DebugProperties(didlObject.GetResource(i));
        }
      }
    }

    /// <summary>
    /// Keeps resources in their original order, dropping one only when its protocolInfo names the
    /// DLNA JPEG_TN or PNG_TN thumbnail profiles; a resource whose read throws COMException or
    /// gives an empty value is kept.
    /// </summary>
    internal static List<INMUPnPDidlObjectResource> RemoveThumbnailResources(IEnumerable<INMUPnPDidlObjectResource> enumRes)
    {
        var keptResources = new List<INMUPnPDidlObjectResource>();

        foreach (var resourceObject in enumRes)
        {
            string protocolInfo = null;
            try
            {
                protocolInfo = resourceObject.GetAttributeById(DidlHelper.protocolKey);
            }
            catch (COMException)
            {
            }

            var isThumbnailResource = false;
            if (!string.IsNullOrEmpty(protocolInfo))
            {
                // For example http-get:*:image/jpeg:DLNA.ORG_PN=JPEG_TN is dropped, while the same
                // string with DLNA.ORG_PN=JPEG_LRG is kept.
                isThumbnailResource = protocolInfo.Contains("DLNA.ORG_PN=JPEG_TN") || protocolInfo.Contains("DLNA.ORG_PN=PNG_TN");
            }

            if (!isThumbnailResource)
            {
                keptResources.Add(resourceObject);
            }
        }

        return keptResources;
    }

    /// <summary>
    /// Returns the chosen resource, or null when nothing survives filtering. A null options is
    /// replaced by DefaultDLNAOptions. The first remaining resource is the answer unless the item
    /// is an image or audio and DLNAStreamHelper.IsDLNATranscoding is true.
    /// </summary>
    internal static INMUPnPDidlObjectResource FindBestDidlObjectResourceForDevice(INMUPnPDidlObject didlObject, INMMSClientDevice clientDevice, IDLNAOptions options)
    {
        if (options == null)
        {
            options = new DefaultDLNAOptions();
        }

        var enumRes = FindResourcesWithIpFittingToDevice(didlObject, clientDevice);
        // Thumbnails are removed before any choice is made, so none of the fallbacks below can
        // return one.
        enumRes = RemoveThumbnailResources(enumRes);

        var res = enumRes.FirstOrDefault();

        var mediaKind = GetMediaKind(didlObject);
        switch (mediaKind)
        {
            case MediaKind.Image:
                // Preference narrows in steps: transcoded JPEGs, then any JPEG, then every
                // remaining resource, and the widest by GetSize wins. With a 640x480 and a
                // 1920x1080 JPEG, both carrying DLNA.ORG_CI=1, the 1920 one is returned;
                // OrderByDescending is stable, so equal widths keep list order.
                if (Elnolin.Plugins.DLNA.Helper.DLNAStreamHelper.IsDLNATranscoding)
                {
                    var jpegs = enumRes.Where(r => IsJpeg(r)).ToList();
                    var transcodedJpegs = jpegs.Where(r => IsTranscoded(r)).ToList();

                    if (!transcodedJpegs.Any())
                    {
                        transcodedJpegs = jpegs;
                    }

                    if (!transcodedJpegs.Any())
                    {
                        transcodedJpegs = enumRes.ToList();
                    }

                    res = transcodedJpegs.OrderByDescending(r => GetSize(r)).ToList().FirstOrDefault();
                }
                break;
            case MediaKind.Audio:
                // Same fallback chain for LPCM audio but without size ranking: the first
                // transcoded LPCM, else the first LPCM, else the first remaining resource.
                if (Elnolin.Plugins.DLNA.Helper.DLNAStreamHelper.IsDLNATranscoding)
                {
                    var lpcms = enumRes.Where(r => IsLpcm(r)).ToList();
                    var transcodedLpcms = lpcms.Where(r => IsTranscoded(r)).ToList();

                    if (!transcodedLpcms.Any())
                    {
                        transcodedLpcms = lpcms;
                    }

                    if (!transcodedLpcms.Any())
                    {
                        transcodedLpcms = enumRes.ToList();
                    }

                    res = transcodedLpcms.FirstOrDefault();
                }
                break;
        }
        return res;
    }

    /// <summary>
    /// Throws ArgumentNullException for null. It takes the first non-blank res@duration across
    /// resources in order. A failure while reading is reported through Trace.Fail unless the item
    /// is an image, and parsing then goes ahead with whatever string was read.
    /// </summary>
    internal static TimeSpan GetDuration(INMUPnPDidlObject didlObject)
    {
      string durationString = "";
      if (didlObject == null)
      {
        throw new ArgumentNullException("didlObject");
      }

      try
      {
        var resourceCount = didlObject.GetResourceCount();
        for (int i = 0; i < resourceCount; i++)
        {
          durationString = didlObject.GetResource(i).GetAttributeById(durationKey);
          if (!String.IsNullOrWhiteSpace(durationString))
          {
            break;
          }
        }
      }
      catch (Exception ex)
      {
        if (!DidlHelper.IsImage(didlObject))
        {
          System.Diagnostics.Trace.Fail(ex.ToString());
        }
      }

      // Starts at TimeSpan.MinValue and is passed by ref, so the result is whatever TryParseTime
      // leaves in it for this string.
      var duration = TimeSpan.MinValue;
      DLNAPlayToDeviceController.TryParseTime(ref duration, durationString, "");

      return duration;
    }

    /// <summary>
    /// DLNA.ORG_CI=1 is the DLNA conversion indicator for converted content. As in IsJpeg and
    /// IsLpcm, a null protocolInfo gives false, and a COMException from the read is not caught
    /// here.
    /// </summary>
    internal static bool IsTranscoded(INMUPnPDidlObjectResource resource)
    {
        var protocolInfo = resource.GetAttributeById(DidlHelper.protocolKey);
        return protocolInfo != null && protocolInfo.Contains("DLNA.ORG_CI=1");
    }

    internal static bool IsJpeg(INMUPnPDidlObjectResource resource)
    {
        var protocolInfo = resource.GetAttributeById(DidlHelper.protocolKey);
        // Matches the content-format field of protocolInfo, which sits between colons, as in
        // http-get:*:image/jpeg:DLNA.ORG_PN=JPEG_LRG.
        return protocolInfo != null && protocolInfo.Contains(":image/jpeg:");
    }

    internal static bool IsLpcm(INMUPnPDidlObjectResource resource)
    {
        var protocolInfo = resource.GetAttributeById(DidlHelper.protocolKey);
        // There is no trailing colon, so parameterized formats such as
        // audio/l16;rate=44100;channels=2 also match; the test is ordinal and case-sensitive.
        return protocolInfo != null && protocolInfo.Contains(":audio/l16");
    }

    internal static bool IsImage(INMUPnPDidlObject didlObject)
    {
        return GetMediaKind(didlObject) == MediaKind.Image;
    }

    /// <summary>
    /// Reads upnp:class from the item and lets UPnPMediaClassToMediaKindConverter map it; IsImage
    /// and the switch in FindBestDidlObjectResourceForDevice both depend on this result.
    /// </summary>
    internal static MediaKind GetMediaKind(INMUPnPDidlObject didlObject)
    {
        var upnpClass = didlObject.GetPropertyById(DidlHelper.upnpClassKey);
        return UPnPMediaClassToMediaKindConverter.Convert(upnpClass);
    }

    internal static int GetSize(INMUPnPDidlObjectResource resource)
    {
        // A COMException during the read is treated the same as a missing resolution.
        string resolution = null;
        try
        {
            resolution = resource.GetAttributeById(DidlHelper.resolutionKey);
        }
        catch (COMException)
        {
        }

        // Keeps only the width: "1920x1080" gives 1920. A string without x is parsed whole, and
        // anything unparseable, or no resolution at all, gives 0.
        if (resolution == null)
        {
            return 0;
        }
        // The search ignores case, so 1920X1080 is cut the same way.
        var pos = resolution.IndexOf("x", StringComparison.OrdinalIgnoreCase);
        if (pos != -1)
        {
            resolution = resolution.Substring(0, pos);
        }

        int size;
        int.TryParse(resolution, out size);

        return size;
    }

    /// <summary>
    /// Returns, in resource order, the resources served from the local address that shares an IPv4
    /// subnet with the device. The list is empty when the device address doesn't parse, no such
    /// local address exists, or no resource URI host is that address written as an IP literal.
    /// </summary>
    private static IList<INMUPnPDidlObjectResource> FindResourcesWithIpFittingToDevice(INMUPnPDidlObject didlObject, INMMSClientDevice clientDevice)
    {
      var enumResources = new List<INMUPnPDidlObjectResource>();

      IPAddress clientDeviceIpAddress = null;
      IPAddress ipAddress = null;
      if (IPAddress.TryParse(clientDevice.IpAddress, out clientDeviceIpAddress))
      {
        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
          // The first match ends the search; this check and the one in the inner loop stop both
          // loops once ipAddress is set.
          if (ipAddress != null)
            break;
          if (networkInterface.OperationalStatus == OperationalStatus.Up)
          {
            IPInterfaceProperties interfaceProperties = networkInterface.GetIPProperties();
            if (interfaceProperties != null)
            {
              foreach (UnicastIPAddressInformation unicastIpAddress in interfaceProperties.UnicastAddresses)
              {
                if (ipAddress != null)
                  break;
                IPAddress candidate = FilterIpAddressBySubnetMask(unicastIpAddress.Address, unicastIpAddress);
                IPAddress candidateRef = FilterIpAddressBySubnetMask(clientDeviceIpAddress, unicastIpAddress);

                if (candidate != null && candidateRef != null && candidate.Equals(candidateRef))
                {
                  ipAddress = unicastIpAddress.Address;
                }
              }
            }
          }
        }

        if (ipAddress != null)
        {
          var resourcesCount = didlObject.GetResourceCount();
          for (int i = 0; i < resourcesCount; i++)
          {
            var currentResource = didlObject.GetResource(i);
            // A host written as a name rather than an IP literal fails TryParse, so that resource
            // is skipped.
            var resourceUri = new Uri(currentResource.GetResourceUri());
            IPAddress resourceIpAddress = null;
            if (IPAddress.TryParse(resourceUri.Host, out resourceIpAddress))
            {
              if (resourceIpAddress.Equals(ipAddress))
              {
                enumResources.Add(currentResource);
              }
            }
          }
        }
      }

      return enumResources;
    }

    /// <summary>
    /// Returns null when the interface address is not IPv4, so IPv6 entries never match. Otherwise
    /// it ANDs the given address with the IPv4 mask byte by byte when both are four bytes long;
    /// with no mask or a non-IPv4 input, the address comes back unmasked.
    /// </summary>
    private static IPAddress FilterIpAddressBySubnetMask(IPAddress deviceIpAddress, UnicastIPAddressInformation address)
    {
      if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
      {
        var devIpAsBytes = deviceIpAddress.GetAddressBytes();
        var mask = address.IPv4Mask == null ? new byte[0] : address.IPv4Mask.GetAddressBytes();
        if (devIpAsBytes.Length == 4 && mask.Length == 4)
        {
          for (int i = 0; i < 4; i++)
          {
            devIpAsBytes[i] &= mask[i];
          }
        }
        deviceIpAddress = new IPAddress(devIpAsBytes);
      }
      else
      {
        return null;
      }
      return deviceIpAddress;
    }
  }
}
