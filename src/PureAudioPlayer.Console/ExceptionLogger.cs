/*
 * Appends a timestamped message and the full exception text, followed by a blank line, to a .log
 * file named after the running executable. Any failure while writing is swallowed, so logging
 * never throws into its caller.
 */
using System;
using System.IO;

namespace PureAudioPlayer.Console
{
    /// <summary>
    /// Журнал ошибок рядом с программой
    /// </summary>
    internal static class ExceptionLogger
    {
        public static void Write(string message, Exception ex)
        {
            try
            {
                File.AppendAllText(Path.ChangeExtension(Association.FileName, ".log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
