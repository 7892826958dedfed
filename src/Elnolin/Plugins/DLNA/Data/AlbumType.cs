namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// The kind of library playlist a folder of albums lists. The values are the ones the library
    /// stores in Playlist.TypeAsNumber (a watchlist is 8).
    /// </summary>
    public enum AlbumType
    {
        MusicPlaylist = 1,
        VideoPhotoAlbum = 2,
    }
}
