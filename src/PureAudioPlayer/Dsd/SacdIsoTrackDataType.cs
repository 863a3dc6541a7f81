namespace PureAudioPlayer.Dsd
{
    public enum SacdIsoTrackDataType
    {
        Title = 0x01,
        Performer,
        Songwriter,
        Composer,
        Arranger,
        Message,
        ExtraMessage,
        Copyright,
        /// <summary>
        /// Each phonetic code is its base code with the high bit set, so 0x81 pairs with Title.
        /// </summary>
        TitlePhonetic = 0x81,
        PerformerPhonetic,
        SongwriterPhonetic,
        ComposerPhonetic,
        ArrangerPhonetic,
        MessagePhonetic,
        ExtraMessagePhonetic,
        CopyrightPhonetic
    }
}
