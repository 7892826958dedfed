// Stand-in for the host's licence library (Ellemex.License): the ids of licensed features and the
// flags of a licence query. The checks themselves (Olymp.Sdk.Helper.LicenseHelper) always refuse.
namespace Ellemex.License
{
    public enum LicenseLimitationId
    {
        MultiScreen,
        PhotoPresentation,
        StreamSlideshow,
        MovieTVShow,
        MPDLNA_1080PVideo,
        LID_DTSMG_HD_DECODE_ENABLED,
        TRANSCODEBLURAY,
        LOWDLNA,
        TRIALMODE,
        HideAdvertisingBanner,
        MediaSharingProtocolSendOut,
    }

    /// <summary>Limitation ids of the host application, cast to LicenseLimitationId by callers.</summary>
    public enum LimitationId
    {
        UPnPSupported = 1000,
        DLNAServerUpdateWithoutPowerDVD = 1001,
    }

    [System.Flags]
    public enum GetLimitation_Flag
    {
        NONE = 0,
        Status = 1,
        GMD_PERSISTENCIES_OR_MD_FIELD = 2,
        GET_LIMITATION_DLNA = 4,
        GET_LIMITATION_DLNA_WITHOUT_LOGOUT = 8,
        LF_ViewLimitation = 16,
    }

    public enum MultipleLimitationCombination_Flag
    {
        Or,
        MULTIPLE_LIMITATION_OR = Or,
    }
}
