namespace PureAudioPlayer.Dsd
{
    /// <summary>
    /// Low four bits of the area frame-format byte; unlisted values cast unnamed.
    /// </summary>
    public enum SacdIsoFrameFormat
    {
        Dst = 0,
        Dsd_3in14 = 2,
        Dsd_3in16 = 3
    }
}
