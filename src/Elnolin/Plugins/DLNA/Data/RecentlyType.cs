namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// Which date a "recently" folder goes by: when the file was added to the library, last
    /// played, last modified, or when the movie or show was released.
    /// </summary>
    public enum RecentlyType
    {
        Added,
        Played,
        Modified,
        LatelyReleased,
    }
}
