namespace PureAudioPlayer
{
    /// <summary>
    /// Информация о файле
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public class FileInfo
    {
        /// <summary>
        /// Год записи
        /// </summary>
        public short Year;

        /// <summary>
        /// Год издания
        /// </summary>
        public short YearPublish;

        /// <summary>
        /// Название файла звукозаписи
        /// </summary>
        public string Title;

        /// <summary>
        /// Исполнитель
        /// </summary>
        public string Artist;

        /// <summary>
        /// Диск
        /// </summary>
        public string Disk;
    }
}
