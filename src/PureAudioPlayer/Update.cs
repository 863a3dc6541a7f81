/*
 * Checks a fixed site for a newer version described by a JSON file, and replaces the program files
 * with a downloaded zip archive. Both operations build a WebClient whose user agent adds culture,
 * OS and bitness, and they report failure as null or false instead of throwing. Do moves the
 * current top-level files into an old folder before extracting, and moves them back if extraction
 * fails.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization.Json;

namespace PureAudioPlayer
{
    /// <summary>
    /// Обновление
    /// </summary>
    public static class Update
    {
        /// <summary>
        /// User-agent suffix built on the first call that passes a user agent and reused
        /// afterwards.
        /// </summary>
        private static string _variables;

        /// <summary>
        /// Сайт для проверки обновлений
        /// </summary>
        public static readonly string Site = "https://updates.example";

        private static WebClient WebClient(string userAgent = null)
        {
            var client=new WebClient();
            if (userAgent != null)
            {
                if (_variables == null)
                    _variables = string.Join("; ", 
                        CultureInfo.CurrentCulture.ThreeLetterWindowsLanguageName,
                        Environment.OSVersion.VersionString,
                        IntPtr.Size == 8? "x64" : "x32");
                // E.g. App/1.0 becomes App/1.0 (ENU; OS version string; x64).
                client.Headers[HttpRequestHeader.UserAgent] = userAgent + " (" + _variables + ")";
            }
            return client;
        }

        /// <summary>
        /// Проверка наличия новой версии
        /// </summary>
        /// <param name="version">Текущая версия</param>
        /// <param name="skipVersion">Пропущенная версия</param>
        /// <param name="appnamewithversion">Типа "Имя приложения/Версия"</param>
        /// <param name="adds">Дополнительные данные для отправки</param>
        /// <param name="versionjson">Информация о версии</param>
        public static VersionInfo CheckNew(string version, string skipVersion, string appnamewithversion=null, string[] adds=null, string versionjson= "/setup/version.json")
        {
            try
            {
                using (var client = WebClient(appnamewithversion))
                {
                    var versionData = Deserialize<VersionData>(client.DownloadData(Site + versionjson));
                    // No update when the versions match, when the current version extends the
                    // remote one (remote 1.2, current 1.2.3) or when the remote version equals
                    // skipVersion.
                    if (versionData.version == version || version.StartsWith(versionData.version+".") || versionData.version == skipVersion)
                        return null;

                    var date = DateTime.Today;
                    // An unparsable date falls back to today.
                    if (!DateTime.TryParse(versionData.date, out date))
                        date = DateTime.Today;
                    if (versionData.text == null || versionData.text.Count <= 0)
                        return new VersionInfo
                        {
                            Version = versionData.version,
                            Date = date,
                            Text = string.Empty
                        };
                    // Release notes are taken in the current two-letter culture when present, else
                    // in English, else empty.
                    var lang = "en";
                    if (versionData.text.ContainsKey(CultureInfo.CurrentCulture.TwoLetterISOLanguageName))
                        lang = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                    return new VersionInfo
                    {
                        Version = versionData.version,
                        Date = date,
                        Text = versionData.text.ContainsKey(lang) ? versionData.text[lang] : string.Empty
                    };
                }
            }
            catch
            {
            }
            // Reached after any exception, so callers cannot tell a failed check from no update.
            return null;
        }

        /// <summary>
        /// Обновление программы
        /// </summary>
        /// <param name="appnamewithversion">Типа "Имя приложения/Версия"</param>
        /// <param name="programZip">Ссылка для обновления</param>
        public static bool Do(string appnamewithversion = null, string programZip = "/setup/PureAudioPlayer.Console.zip")
        {
            try
            {
                using (var client = WebClient(appnamewithversion))
                {
                    // The archive and the old folder are placed next to the running executable.
                    var startPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                    var zipPath = Path.Combine(startPath, "new.zip");
                    var directoryPath = Path.Combine(startPath, "old");
                    // нужно для надежности
                    var suffix = new Random().Next(1000).ToString();
                    if (File.Exists(zipPath))
                    {
                        try
                        {
                            File.Delete(zipPath);
                        }
                        catch
                        {
                            // A leftover archive that cannot be deleted is renamed with the random
                            // suffix so the download path is free.
                            File.Move(zipPath, zipPath + suffix);
                        } // если удалить не получается, то мы просто добавляем приписку
                    }
                    // скачиваем архив
                    client.DownloadFile(Site + programZip, zipPath);
                    if (Directory.Exists(directoryPath))
                    {
                        try
                        {
                            Directory.Delete(directoryPath, true);
                        }
                        catch
                        {
                            // An old folder that cannot be deleted is renamed with the same suffix
                            // so a fresh one can be created.
                            Directory.Move(directoryPath, directoryPath + suffix);
                        }
                    } // создаем директорию для старой версии
                    Directory.CreateDirectory(directoryPath);
                    // перенос текущих файлов в директорию старой версии
                    foreach (var filepath in Directory.GetFiles(startPath))
                    {
                        var file = new System.IO.FileInfo(filepath);
                        // The archive, files starting with unins and .json files stay in place;
                        // subfolders are not moved, as only top-level files are listed.
                        if (file.FullName == zipPath || file.Name.StartsWith("unins") || file.Name.EndsWith(".json"))
                            continue;

                        File.Move(file.FullName, Path.Combine(directoryPath, file.Name));
                    }
                    try
                    {
                        // Moving the files out first matters because ExtractToDirectory throws
                        // when a target file already exists.
                        ZipFile.ExtractToDirectory(zipPath, startPath);
                    }
                    catch
                    {
                        // архив не распакован: возвращаем текущие файлы на место
                        foreach (var filepath in Directory.GetFiles(directoryPath))
                            File.Move(filepath, Path.Combine(startPath, Path.GetFileName(filepath)), true);
                        // Rethrown so the outer catch returns false after the files were put back.
                        throw;
                    }
                    try
                    {
                        // Deleting the archive is best effort and cannot change the result.
                        File.Delete(zipPath);
                    }
                    catch
                    {
                    }
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// UseSimpleDictionaryFormat lets a JSON object keyed by language fill the
        /// Dictionary&lt;string, string&gt; text field.
        /// </summary>
        private static T Deserialize<T>(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
                return (T)new DataContractJsonSerializer(typeof(T),
                        new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true })
                    .ReadObject(stream);
        }
    }
}
