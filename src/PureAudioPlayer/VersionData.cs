using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PureAudioPlayer
{
    /// <summary>
    /// Данные об обновлении
    /// </summary>
    [DataContract]
    // ReSharper disable once InconsistentNaming
    internal class VersionData
    {
        /// <summary>
        /// Версия
        /// </summary>
        [DataMember]
        public string version;

        /// <summary>
        /// Дата
        /// </summary>
        [DataMember]
        public string date;

        /// <summary>
        /// Текст обновления
        /// </summary>
        [DataMember]
        public Dictionary<string, string> text;
    }
}
