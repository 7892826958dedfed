/*
 * Splits one DLNA protocol info entry at its colons into protocol, network, MIME type and extra
 * info.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace MediaController.PlayTo.DLNA
{
    public class DLNAProtocolInfo
    {
        public DLNAProtocolInfo(string protocolInfo)
        {
            if (protocolInfo != null)
            {
                string[] tokens = protocolInfo.Split(':');
                // With fewer than four fields, all four properties stay null; with more, only the
                // first four are used. For example, http-get:*:audio/mpeg:DLNA.ORG_PN=MP3 gives
                // http-get, *, audio/mpeg and DLNA.ORG_PN=MP3.
                if (tokens.Count() >= 4)
                {
                    this.Protocol = tokens[0];
                    this.Network = tokens[1];
                    this.MimeType = tokens[2];
                    this.AdditionalInfo = tokens[3];
                }
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public string Protocol { get; private set; }
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public string Network { get; private set; }
        public string MimeType { get; private set; }
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public string AdditionalInfo { get; private set; }
    }
}
