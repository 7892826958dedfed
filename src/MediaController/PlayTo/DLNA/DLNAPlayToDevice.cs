/*
 * Represents one client device reported by the media server as a play-to target, reading its name,
 * address, id and online state from the wrapped COM device. The media kinds it can play come from
 * its media controller's sink protocol info. That set is cached under a lock while the device
 * stays online and dropped when it goes offline, and the same pass sets the MKV and MP3 flags. A
 * controller is created on demand and held only through a weak reference. Dispose disposes a
 * still-live controller and releases the COM device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics.Helper;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using NMMediaServerLib;
using Elnolin.Plugins.DLNA.Data;

namespace MediaController.PlayTo.DLNA
{
    internal class DLNAPlayToDevice : IPlayToDevice, IDisposable
    {
        private UPnPDataProvider m_dataProvider = null;
        private INMMediaServer m_mediaServer = null;
        private INMMSClientDevice m_clientDevice = null;
        private object m_lockPlayableMediaKinds = new object();
        private HashSet<MediaKind> m_playableMediaKinds;
        private object m_lockObject = new object();
        /// <summary>
        /// Both flags are set true by GetPlayableMediaKinds as it scans protocol info, or set
        /// through the public setters.
        /// </summary>
        private bool isSupportMKV;
        private bool isSupportMP3;
        /// <summary>
        /// Weak, so the device does not keep its controller alive; GetPlayToController makes a new
        /// one once the target has been collected.
        /// </summary>
        WeakReference m_playToController = null;

        private DLNAPlayToDevice(UPnPDataProvider dataProvider, INMMediaServer mediaServer, INMMSClientDevice clientDevice)
        {
            m_dataProvider = dataProvider;
            m_mediaServer = mediaServer;
            m_clientDevice = clientDevice;
        }

        #region Dispose pattern

        ~DLNAPlayToDevice()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); // Unmanaged resources released - no need for finalizer
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose managed resources
                lock (m_lockObject)
                {
                    if (m_playToController != null)
                    {
                        IDisposable playToController = m_playToController.Target as IDisposable;
                        if (playToController != null)
                        {
                            playToController.Dispose();
                        }
                        m_playToController = null;
                    }
                }
            }

            // Dispose unmanaged resources
            if (m_clientDevice != null)
            {
                if (Marshal.IsComObject(m_clientDevice)) Marshal.ReleaseComObject(m_clientDevice);
                m_clientDevice = null;
            }
            m_dataProvider = null;
            m_mediaServer = null;
        }

        #endregion

        public static DLNAPlayToDevice CreateDevice(UPnPDataProvider dataProvider, INMMediaServer mediaServer, INMMSClientDevice clientDevice)
        {
            if (dataProvider == null || mediaServer == null || clientDevice == null)
            {
                return null;
            }
            return new DLNAPlayToDevice(dataProvider, mediaServer, clientDevice);
        }
        
        private string deviceId = null;
        public string DeviceId
        {
            get
            {
                // Read from the COM device on first use and cached; once read, later calls return
                // the cached id even after Dispose has released the device.
                if (deviceId == null)
                {
                    deviceId = m_clientDevice.DeviceId;
                }
                return deviceId;
            }
        }

        public bool IsOnline
        {
            get
            {
                return m_clientDevice.IsOnline;
            }
        }

        public string DeviceName
        {
            get
            {
                if (string.IsNullOrEmpty(m_clientDevice.IpAddress))
                {
                    return m_clientDevice.DisplayName;
                }
                else
                {
                    return m_clientDevice.DisplayName + " (" + m_clientDevice.IpAddress + ")";
                }
            }
        }

        public bool SupportMKV
        {
            get
            {
                return isSupportMKV;
            }
            set
            {
                if (isSupportMKV != value)
                {
                    isSupportMKV = value;
                }
            }
        }

        public bool SupportMP3
        {
            get
            {
                return isSupportMP3;
            }
            set
            {
                if (isSupportMP3 != value)
                {
                    isSupportMP3 = value;
                }
            }
        }

        public string ModelDescription
        {
            get
            {
                return m_clientDevice.ModelDescription;
            }
        }

        public bool CanPlayTo(MediaKind mediaKind)
        {
            // An offline device can play nothing; the online check short-circuits before the media
            // kinds are computed.
            return IsOnline && GetPlayableMediaKinds().Contains(mediaKind);
        }

        public override string ToString()
        {
            // Compact debug text: the name is cut to 20 characters, the address and id to 7.
            // MediaKinds shows the cached set as it stands, without computing it, so it may be
            // null.
            string deviceName = m_clientDevice.DisplayName.Length > 20 ? m_clientDevice.DisplayName.Substring(0, 20) : m_clientDevice.DisplayName;
            string deviceIP = m_clientDevice.IpAddress != null && m_clientDevice.IpAddress.Length > 7 ? m_clientDevice.IpAddress.Substring(0, 7) : m_clientDevice.IpAddress;
            string deviceIdentifier = DeviceId.Length > 7 ? DeviceId.Substring(0, 7) : DeviceId;
            return "{ Name:'" + deviceName + "' Ip:'" + deviceIP + "' Id:'" + deviceIdentifier + "' Online:" + DebugHelper.DebugString(this.IsOnline) + " MediaKinds:" + DebugHelper.DebugString(m_playableMediaKinds) + "}";
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private HashSet<MediaKind> GetPlayableMediaKinds()
        {
            // Going offline clears the cache, so the kinds are read again when the device returns.
            // While online, the set is built on the first call that finds it null with a media
            // controller present. A device without a controller gets null, which is returned as an
            // empty set.
            lock (m_lockPlayableMediaKinds)
            {
                if (!IsOnline)
                {
                    m_playableMediaKinds = null;
                }
                else
                {
                    INMUPnPMediaController mediaController = null;
                    try
                    {
                        if (m_clientDevice.HasMediaController)
                        {
                            if (m_playableMediaKinds == null)
                            {
                                m_playableMediaKinds = new HashSet<MediaKind>();
                                mediaController = m_clientDevice.GetMediaController();
                                if (mediaController != null)
                                {
                                    // The sink protocol info is a comma-separated list of protocol
                                    // info entries, split below.
                                    string protocolInfos = mediaController.GetSinkProtocolInfo();
                                    if (protocolInfos != null)
                                    {
                                        Trace.TraceInformation("Device Name {0} SinkProtocolInfo {1}", m_clientDevice.DisplayName, protocolInfos);
                                        // For example,
                                        // http-get:*:video/mp4:*,http-get:*:audio/mpeg:DLNA.ORG_PN=MP3
                                        // gives VIDEO/MP4, which adds VideoFile. It then gives
                                        // AUDIO/MPEG with DLNA.ORG_PN=MP3, which adds AudioFile
                                        // and sets isSupportMP3. Entries with fewer than four
                                        // colon-separated fields have no MIME type and are
                                        // skipped.
                                        foreach (var p in protocolInfos.Split(',').Select(s => new DLNAProtocolInfo(s)))
                                        {
                                            if (!string.IsNullOrEmpty(p.MimeType))
                                            {
                                                string mt = p.MimeType.ToUpperInvariant();
                                                string ai = p.AdditionalInfo.ToUpperInvariant();
                                                // The MIME type and extra info are upper-cased
                                                // first, so these prefix checks and the MKV and MP3
                                                // checks below ignore case.
                                                if (mt.StartsWith("VIDEO/", StringComparison.Ordinal))
                                                {
                                                    m_playableMediaKinds.Add(MediaKind.VideoFile);
                                                }
                                                else if (mt.StartsWith("AUDIO/", StringComparison.Ordinal))
                                                {
                                                    m_playableMediaKinds.Add(MediaKind.AudioFile);
                                                }
                                                else if (mt.StartsWith("IMAGE/", StringComparison.Ordinal))
                                                {
                                                    m_playableMediaKinds.Add(MediaKind.ImageFile);
                                                }

                                                // Check MKV Profile Capabilities
                                                if (mt.Contains("VIDEO/X-MKV"))
                                                {
                                                    isSupportMKV = true;
                                                }

                                                // MP3 is recognised either as audio/mpeg carrying
                                                // the MP3 profile name in the extra info, or as an
                                                // audio/mp3 MIME type.
                                                if ((mt.Contains("AUDIO/MPEG") && ai.Contains("DLNA.ORG_PN=MP3")) || mt.Contains("AUDIO/MP3"))
                                                {
                                                    isSupportMP3 = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            m_playableMediaKinds = null;
                        }
                    }
                    catch (Exception)
                    {
                        // If querying the controller fails, the device is taken to play video,
                        // audio and images. This set stays cached while the device remains online.
                        m_playableMediaKinds = new HashSet<MediaKind>();
                        m_playableMediaKinds.Add(MediaKind.VideoFile);
                        m_playableMediaKinds.Add(MediaKind.AudioFile);
                        m_playableMediaKinds.Add(MediaKind.ImageFile);
                    }
                    finally
                    {
                        // The controller's COM reference is released whether or not reading from
                        // it succeeded.
                        if (mediaController != null)
                        {
                            if (Marshal.IsComObject(mediaController)) Marshal.ReleaseComObject(mediaController);
                            mediaController = null;
                        }
                    }
                }
                // Returns a copy, made inside the lock, so callers cannot change the cached set.
                return m_playableMediaKinds != null ? new HashSet<MediaKind>(m_playableMediaKinds) : new HashSet<MediaKind>();
            }
        }

        public IPlayToDeviceController GetPlayToController()
        {
            lock (m_lockObject)
            {
                // Reuses the controller while the weak reference still holds it; otherwise creates
                // one for this client device and remembers it weakly. The lock keeps two callers
                // from creating two controllers at once.
                DLNAPlayToDeviceController playToController = m_playToController != null ? m_playToController.Target as DLNAPlayToDeviceController : null;
                if (playToController == null)
                {
                    playToController = DLNAPlayToDeviceController.CreateDeviceController(m_dataProvider, m_mediaServer, m_clientDevice);
                    m_playToController = new WeakReference(playToController);
                }
                return playToController;
            }
        }
    }
}
