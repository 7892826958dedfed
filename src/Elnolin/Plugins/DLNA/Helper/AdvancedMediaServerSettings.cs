/*
 * Moves DLNA media server settings between this object and the COM server in both directions. The
 * web server port and the unknown-MAC flag go through a settings accessor. Each device's allowed
 * state goes through the server's access control list. LoadFromServer fills the properties and
 * DeviceSettings and records whether each part loaded, and IsValid combines the two results.
 * SaveToServer writes the two values, copies each device's allowed flag onto its access control
 * group and then calls ApplySettings. Exceptions are traced rather than thrown, except for null
 * arguments, and each COM object fetched is released with Marshal.ReleaseComObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using Ellemex.Framework.MediaLibrary.Helper;
using NMMediaServerLib;

namespace Elnolin.Plugins.DLNA.Helper
{
    internal class AdvancedMediaServerSettings
    {
        private const string MediaRendererUPnPDeviceType = "urn:schemas-upnp-org:device:MediaRenderer:1";

        #region Private Classes

        private static class SettingNames
        {
            #region Public Fields

            public const string WebServerPort = "WebServerPort";
            public const string AllowUnknownMacAddresses = "AllowUnknownMacAddresses";

            #endregion Public Fields
        }

        #endregion Private Classes

        #region Constructor

        public AdvancedMediaServerSettings()
        {
            // The set dedupes with AdvancedMediaServerDeviceSettings.Equals, so devices with the
            // same MAC and name collapse into one entry.
            DeviceSettings = new HashSet<AdvancedMediaServerDeviceSettings>();
        }

        #endregion Constructor

        #region Public Properties

        /// <summary>
        /// False on a new instance until both the settings load and the device load have succeeded.
        /// </summary>
        public bool IsValid
        {
            get { return AreSettingsValid && AreDeviceSettingsValid; }
        }

        #endregion Public Properties

        #region Private Properties

        private bool AreSettingsValid { get; set; }
        private bool AreDeviceSettingsValid { get; set; }
        #endregion Private Properties
        
        #region Public Properties

        public int WebServerPort { get; set; }
        public bool AllowUnknownMacAddresses { get; set; }
        public ISet<AdvancedMediaServerDeviceSettings> DeviceSettings { get; private set; }

        #endregion Public Properties

        #region Private Methods

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void LoadFromSettingsAccessor(INMMSSettingsAccessor accessor)
        {
            if (accessor == null)
                throw new ArgumentNullException("accessor");

            try
            {
                // These casts unbox the returned values, so a missing or wrongly typed setting
                // throws and the catch clears AreSettingsValid. WebServerPort may already be
                // assigned when the second cast fails.
                WebServerPort = (int)accessor.GetSetting(SettingNames.WebServerPort);

                AllowUnknownMacAddresses = (bool)accessor.GetSetting(SettingNames.AllowUnknownMacAddresses);

                AreSettingsValid = true;
            }
            catch (Exception e)
            {
                AreSettingsValid = false;
                MHStackTrace.Instance.Trace(e);
            }
        }
        #endregion Private Methods

        #region Internal Methods

        internal void LoadFromServer(INMMediaServer server)
        {
            var accessor = server.GetServerSettingsAccessor();
            // Settings are loaded before devices, and each loader catches its own failures. A null
            // accessor still throws ArgumentNullException out of here.
            LoadFromSettingsAccessor(accessor);
            LoadDeviceSettingsFromServer(server);
            if (Marshal.IsComObject(accessor)) Marshal.ReleaseComObject(accessor);
        }

        internal void SaveToServer(INMMediaServer server)
        {
            var accessor = server.GetServerSettingsAccessor();
            try
            {
                SaveSettingsToSettingsAccessor(accessor);
                SaveDeviceSettingsToServer(server);
                // ApplySettings runs only after both the settings and the device flags have been
                // written without throwing.
                server.ApplySettings();
            }
            finally
            {
                if (Marshal.IsComObject(accessor)) Marshal.ReleaseComObject(accessor);
            }
        }

        #endregion Internal Methods

        #region Private Methods

        private static IEnumerable<AdvancedMediaServerDeviceSettings> CreateDeviceSettings(
            INMMSClientDeviceList deviceList, string accessControlId)
        {
            // Keeps only localhost and client devices, and each one inherits the id of the access
            // control group it came from. IsAllowed is true when the ALLOWED bit is set in the
            // device's AccessFlags. The query is lazy and must be enumerated while deviceList is
            // still alive.
            return deviceList.OfType<INMMSClientDevice>()
                .Where(d => (d.Type == NMMS_ClientDeviceType.NMMS_DEVICE_LOCALHOST
                          || d.Type == NMMS_ClientDeviceType.NMMS_DEVICE_CLIENT))
                .Select(d => new AdvancedMediaServerDeviceSettings(
                    d.DisplayName, d.MacAddress, d.DeviceId, d.IpAddress, accessControlId)
                {
                    IsAllowed = (d.AccessFlags & unchecked((int)NMMS_AccessFlags.NMMS_ACCESSFLAGS_ALLOWED)) != 0,
                    IsOnline = d.IsOnline,
                });
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void LoadDeviceSettingsFromServer(INMMediaServer server)
        {
            // Cleared before the try, so a failed load leaves the set empty rather than stale.
            DeviceSettings.Clear();

            try
            {
                // UnionWith drops server devices that equal one already added, keeping the first
                // one seen.
                DeviceSettings.UnionWith(GetDeviceSettings(server));
                
                AreDeviceSettingsValid = true;
            }
            catch (Exception e)
            {
                AreDeviceSettingsValid = false;

                MHStackTrace.Instance.Trace(e);
            }
        }
        private static IEnumerable<AdvancedMediaServerDeviceSettings> GetDeviceSettings(INMMediaServer server)
        {
            var settingsList = new List<AdvancedMediaServerDeviceSettings>();

            INMMSAccessControlList accessControlList = null;

            try
            {
                accessControlList = server.GetAccessControlList();

                foreach (var accessControl in accessControlList.OfType<INMMSAccessControl>())
                {
                    var deviceList = accessControl.Devices;

                    try
                    {
                        // AddRange enumerates the deferred query here, before the finally block
                        // releases deviceList.
                        settingsList.AddRange(CreateDeviceSettings(deviceList, accessControl.AccessControlId));
                    }
                    finally
                    {
                        if (deviceList != null)
                            if (Marshal.IsComObject(deviceList)) Marshal.ReleaseComObject(deviceList);
                    }
                }
            }
            finally
            {
                if (accessControlList != null)
                    if (Marshal.IsComObject(accessControlList)) Marshal.ReleaseComObject(accessControlList);
            }

            return settingsList;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void SaveSettingsToSettingsAccessor(INMMSSettingsAccessor accessor)
        {
            if (accessor == null)
                throw new ArgumentNullException("accessor");

            try
            {
                accessor.SetSetting(SettingNames.WebServerPort, WebServerPort);
                accessor.SetSetting(SettingNames.AllowUnknownMacAddresses, AllowUnknownMacAddresses);

                // On failure the flag is left as it was, so a failed save does not mark loaded
                // settings invalid.
                AreSettingsValid = true;
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void SaveDeviceSettingsToServer(INMMediaServer server)
        {
            if (server == null)
                throw new ArgumentNullException("server");

            // If we have no settings stop here.
            if (DeviceSettings.Count == 0)
                return;

            INMMSClientDeviceList clientDeviceList = null;

            try
            {
                // Re-reads the devices from the server and pairs each one with the UI entries that
                // equal it by MAC and name.
                foreach (var deviceFromServer in GetDeviceSettings(server))
                {
                    var device = deviceFromServer;

                    foreach (var deviceFromUi in DeviceSettings.Where(k => device.Equals(k)))
                    {
                        if (deviceFromUi != null)
                        {
                            INMMSAccessControlList accessControlList = null;

                            try
                            {
                                // A fresh access control list is fetched and released for every
                                // matched device. The flag is written to the whole group, so when
                                // several devices share a group, the last one processed decides
                                // its state.
                                accessControlList = server.GetAccessControlList();

                                var accessControlsFromServer = accessControlList.OfType<INMMSAccessControl>()
                                    .Where(ac => ac.AccessControlId == device.AccessControlId);
                                
                                // Each access control id is expected to name at most one group.
                                Trace.Assert(accessControlsFromServer.Count() <= 1);

                                // Replaces AccessFlags with exactly the ALLOWED bit or zero,
                                // clearing any other bits the group had.
                                foreach (var accessControl in accessControlsFromServer)
                                    accessControl.AccessFlags = (deviceFromUi.IsAllowed ? unchecked((int)NMMS_AccessFlags.NMMS_ACCESSFLAGS_ALLOWED) : 0);
                            }
                            finally
                            {
                                if (accessControlList != null && Marshal.IsComObject(accessControlList)) Marshal.ReleaseComObject(accessControlList);
                                accessControlList = null;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Groups already written before a failure keep their new flags.
                MHStackTrace.Instance.Trace(e);
            }
            finally
            {
                if (clientDeviceList != null)
                {
                    if (Marshal.IsComObject(clientDeviceList)) Marshal.ReleaseComObject(clientDeviceList);
                    clientDeviceList = null;
                }
            }
        }

        #endregion Private Methods
    }
}
