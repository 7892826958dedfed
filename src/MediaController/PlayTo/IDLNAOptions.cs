namespace MediaController.PlayTo
{
    /// <summary>
    /// The DLNA options that play-to may change.
    /// </summary>
    public interface IDLNAOptions
    {
        void UpdateSettings(bool isEnable, bool isTranscode);
    }
}
