/*
 * Registers, checks and removes Explorer context-menu verbs on folders that start this executable
 * with the folder path. Each verb's key under HKCR\Directory\shell gets a menu text, an icon and a
 * command line built by Command. Exists, Set and Del all walk the same Verbs table, so adding a
 * row there adds a verb to all three. IsAdmin reports whether the current Windows identity is in
 * the Administrators role. Every member catches every exception and reports false instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;

namespace PureAudioPlayer.Console
{
    /// <summary>
    /// Ассоциации с папками в Explorer: команды play, shuffle и add этой программой (HKCR\Directory\shell)
    /// </summary>
    internal static class Association
    {
        /// <summary>
        /// Key paths are built as this prefix plus the verb name, e.g.
        /// Directory\shell\PureAudioPlayer.Play, with the command in its "command" subkey.
        /// </summary>
        private const string Shell = @"Directory\shell\";

        // verb, text, command before the path
        private static readonly string[][] Verbs =
        {
            new[] { "PureAudioPlayer.Play", "Play with Pure Audio Player", string.Empty },
            new[] { "PureAudioPlayer.Shuffle", "Shuffle with Pure Audio Player", Commands.Shuffle + " " },
            new[] { "PureAudioPlayer.Add", "Add to Pure Audio Player", Commands.Add + " " },
        };

        /// <summary>
        /// Запущенная программа
        /// </summary>
        public static readonly string FileName = Process.GetCurrentProcess().MainModule.FileName;

        public static bool IsAdmin
        {
            get
            {
                try
                {
                    using (var identity = WindowsIdentity.GetCurrent())
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch
                {
                    return false;
                }
            }
        }

        public static bool Exists
        {
            get
            {
                try
                {
                    // Exists is true only if every verb's command default value equals what
                    // Command builds now. A missing key gives null, which never equals that
                    // non-empty string, and a moved executable changes the expected text.
                    foreach (var verb in Verbs)
                        using (var key = Registry.ClassesRoot.OpenSubKey(Shell + verb[0] + @"\command"))
                            if (key?.GetValue(null) as string != Command(verb))
                                return false;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static bool Set()
        {
            try
            {
                foreach (var verb in Verbs)
                    using (var key = Registry.ClassesRoot.CreateSubKey(Shell + verb[0]))
                    {
                        // The key's default value is the menu text; the Icon value points at the
                        // executable.
                        key.SetValue(null, verb[1]);
                        key.SetValue("Icon", FileName);
                        using (var command = key.CreateSubKey("command"))
                            command.SetValue(null, Command(verb));
                    }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool Del()
        {
            try
            {
                foreach (var verb in Verbs)
                    Registry.ClassesRoot.DeleteSubKeyTree(Shell + verb[0], false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string Command(string[] verb)
        {
            // Play gives "<exe>" "%1"; Shuffle and Add put their command word and a space before
            // the quoted %1, which Explorer replaces with the folder path.
            return $"\"{FileName}\" {verb[2]}\"%1\"";
        }
    }
}
