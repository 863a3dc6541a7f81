using System.Collections.Generic;

namespace PureAudioPlayer
{
    /// <summary>
    /// Теги: альбом, трек, число треков
    /// </summary>
    public interface IMetaInfo
    {
        FileInfo FileInfo { get; }

        TrackInfo TrackInfo { get; }

        /// <summary>
        /// Can be null; the WavPack reader always returns null here.
        /// </summary>
        TrackInfo[] TracksInfo { get; }

        byte TrackCount { get; }
    }

    /// <summary>
    /// Размер аудиоданных в файле, байт
    /// </summary>
    public interface IDataSize
    {
        long DataSize { get; }
    }

    /// <summary>
    /// Скорость чтения из файла, байт в секунду
    /// </summary>
    public interface IBytesPerSecond
    {
        /// <summary>
        /// Readers pass this on to their stream when it implements the interface; otherwise it has
        /// no effect.
        /// </summary>
        void SetBytesPerSecond(int bytesPerSecond);
    }

    /// <summary>
    /// Сведения об источнике (формат, уровень сжатия, ошибки)
    /// </summary>
    public interface ISourceInfo
    {
        /// <summary>
        /// Keys seen in the readers: "format" (set to "LSY" for lossy WavPack) and "Compression
        /// Level".
        /// </summary>
        IDictionary<string, string> SourceInfo { get; }
    }

    /// <summary>
    /// Переход между треками внутри файла
    /// </summary>
    public interface ITrackNavigation
    {
        bool Prev();

        bool Next();

        bool Track(int number);
    }

    /// <summary>
    /// Встроенный cue sheet, строками
    /// </summary>
    public interface ICueInfo
    {
        string[] CueInfo { get; }
    }
}
