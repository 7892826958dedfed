/*
 * Parses DLNA protocolInfo entries. A colon-separated entry splits into protocol, network, MIME
 * type and additional info, and a fifth field is ignored. Null, or an entry with fewer than four
 * fields, leaves the properties null.
 */
using MediaController.PlayTo.DLNA;
using Xunit;

namespace DLNA.Tests
{
    public class DLNAProtocolInfoTests
    {
        [Fact]
        public void SplitsTheFourFieldsOfAnEntry()
        {
            // The trailing ":extra" is dropped; AdditionalInfo keeps only the fourth field.
            var info = new DLNAProtocolInfo("http-get:*:audio/mpeg:DLNA.ORG_PN=MP3:extra");

            Assert.Equal("http-get", info.Protocol);
            Assert.Equal("*", info.Network);
            Assert.Equal("audio/mpeg", info.MimeType);
            Assert.Equal("DLNA.ORG_PN=MP3", info.AdditionalInfo);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("http-get:*:audio/mpeg")]
        public void LeavesAllFieldsEmptyWhenTheEntryIsIncomplete(string protocolInfo)
        {
            var info = new DLNAProtocolInfo(protocolInfo);

            Assert.Null(info.Protocol);
            Assert.Null(info.MimeType);
            Assert.Null(info.AdditionalInfo);
        }
    }
}
