/*
 * Implements the transcoder library's INMRTAc3CodingCallback interface with a class that holds no
 * fields. A static factory creates instances, and each token request returns a fresh one from that
 * factory.
 */
using System.Diagnostics.CodeAnalysis;


namespace Elnolin.Plugins.DLNA.Data
{
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Ac")]
    public class Ac3DecodingCallback : NMTTranscoderLib.INMRTAc3CodingCallback
    {
        #region Public methods
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Ac")]
        public static Ac3DecodingCallback CreateAc3Callback()
        {
            return new Ac3DecodingCallback();
        }
        #endregion


        #region Implementation of INMRTAc3CodingCallback
        public object AcquireAc3CodingToken() 
        {
            // The token is always a new Ac3DecodingCallback, not this instance, so each request
            // gets a distinct object.
            return Ac3DecodingCallback.CreateAc3Callback();
        }
        #endregion
    }
}
