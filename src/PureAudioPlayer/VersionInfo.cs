using System;

namespace PureAudioPlayer
{
    /// <summary>
    /// Информация об обновлении
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public class VersionInfo
    {
        /// <summary>
        /// Версия
        /// </summary>
        public string Version;
        /// <summary>
        /// Дата
        /// </summary>
        public DateTime Date;

        /// <summary>
        /// Описание
        /// </summary>
        public string Text;
    }
}
