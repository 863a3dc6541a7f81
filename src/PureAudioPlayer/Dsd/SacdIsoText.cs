/*
 * Keys for disc text strings. ReadText adds offsets derived from the slot number to AlbumTitle and
 * DiskTitle, so the numeric values of the members matter, not just their names.
 */
namespace PureAudioPlayer.Dsd
{
    public enum SacdIsoText
    {
        AlbumTitle,
        AlbumTitlePhonetic,
        AlbumArtist,
        AlbumArtistPhonetic,
        AlbumPublisher,
        AlbumPublisherPhonetic,
        AlbumCopyright,
        AlbumCopyrightPhonetic,
        AlbumType,
        AlbumCategory,
        /// <summary>
        /// The explicit 13 leaves 10-12 without names, and the members after it count on from 14,
        /// which makes DiskTitle 18.
        /// </summary>
        AlbumIdentificationCode_JapanYearSDMCCode = 13,
        AlbumGenre,
        AlbumGenrePhonetic,
        Reserved16,
        Reserved17,
        DiskTitle,
        DiskTitlePhonetic,
        DiskArtist,
        DiskArtistPhonetic,
        DiskPublisher,
        DiskPublisherPhonetic,
        DiskCopyright,
        DiskCopyrightPhonetic,
        DiskType,
        DiskCategory,
        DiskUPC_EANCode,
        DiskGenre,
        DiskGenrePhonetic
    }
}
