/*
 * Holds one client device's name, MAC address, IP address, device id and access-control id, fixed
 * at construction, plus writable allowed and online flags. Equality and hashing use only the MAC
 * address and the name, so a HashSet treats two entries that match on both as one device even when
 * their IP, id or flags differ.
 */
using System.Diagnostics.CodeAnalysis;
using Ellemex.Framework.SmmBasics.Helper;

namespace Elnolin.Plugins.DLNA.Helper
{
    internal class AdvancedMediaServerDeviceSettings
    {
        #region Constructor

        public AdvancedMediaServerDeviceSettings(string name, string macAddress, string deviceId, string ipAddress,
            string accessControlId)
        {
            Name = name ?? string.Empty;
            MacAddress = macAddress ?? string.Empty;
            IpAddress = ipAddress ?? "0.0.0.0";
            DeviceId = deviceId;
            AccessControlId = accessControlId ?? macAddress;
        }

        #endregion Constructor

        #region Public Properties

        public bool IsAllowed { get; set; }

        [SuppressMessage(
          "Microsoft.Performance",
          "CA1811:AvoidUncalledPrivateCode",
          Justification = "Used in DLNAOptionViewModel+DeviceViewModel.")]
        public bool IsOnline { get; set; }
        public string Name { get; private set; }
        public string AccessControlId { get; private set; }
        public string MacAddress { get; private set; }
        public string IpAddress { get; private set; }
        public string DeviceId { get; private set; }
        #endregion Public Properties

        protected bool Equals(AdvancedMediaServerDeviceSettings other)
        {
            // Uses ordinal string comparison, and the fields are non-null after construction, so
            // the comparison cannot throw.
            return string.Equals(MacAddress, other.MacAddress) && string.Equals(Name, other.Name);
        }

        public override string ToString()
        {
            return Name + "  AccId:" + AccessControlId + "  Ip:" + DebugHelper.DebugString(IpAddress) + "  Allowed:" + DebugHelper.DebugString(IsAllowed) + " Id:" + DeviceId;
            
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Requires the exact same runtime type, so a derived instance never equals a base
            // instance.
            if (obj.GetType() != GetType())
                return false;

            return Equals((AdvancedMediaServerDeviceSettings)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the two fields used by Equals, so equal objects always hash alike.
                // Overflow from the multiply by 397 wraps silently.
                return ((MacAddress != null ? MacAddress.GetHashCode() : 0) * 397) ^ (Name != null ? Name.GetHashCode() : 0);
            }
        }
    }
}
