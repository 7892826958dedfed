namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// An item published under the temporary folder for playing to a device, such as a file
    /// that is not in the library or a slideshow.
    /// </summary>
    internal sealed class TemporaryItem
    {
        public UPnPData data;
    }
}
