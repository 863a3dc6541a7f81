using System;

namespace PureAudioPlayer
{
    /// <summary>
    /// Информация о треке
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public class TrackInfo
    {
        /// <summary>
        /// Номер трека
        /// </summary>
        public byte Number;

        /// <summary>
        /// Название трека
        /// </summary>
        public string Title;

        /// <summary>
        /// Исполнитель
        /// </summary>
        public string Performer;

        /// <summary>
        /// Начало
        /// </summary>
        public TimeSpan Start;

        /// <summary>
        /// Продолжительность
        /// </summary>
        public TimeSpan Length;
    }
}
