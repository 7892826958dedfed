/*
 * Supplies an IDLNAOptions whose UpdateSettings accepts both flags and does nothing.
 */
namespace MediaController.PlayTo.DLNA
{
    internal class DefaultDLNAOptions : IDLNAOptions
    {
        public void UpdateSettings(bool isEnable, bool isTranscode)
        {
        }
    }
}
