/*
 * Turns command-line arguments into a ScanInfo holding a path, a shuffle flag, an optional title
 * and an ordered list of files. A directory is searched recursively for files ending in one of the
 * AudioFileReader.Files extensions. An M3U playlist supplies its own files and title. Any other
 * path is taken as a single file. The resulting list is then shuffled or sorted by folder and by
 * numeric name prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PureAudioPlayer.Console
{
    internal static class ScanFiles
    {
        /// <summary>
        /// Stripped from the command argument, so a quoted or padded command still matches.
        /// </summary>
        public static readonly char[]  TrimChars = new[]{'"',' '};
        /// <summary>
        /// Captures an optional uppercase letter and leading digits, e.g. "B" and "12" from "B12
        /// Intro".
        /// </summary>
        private static readonly Regex NumberRegex = new Regex("^(?<letter>[A-Z])?(?<number>\\d+)", RegexOptions.Compiled);
        internal static ScanInfo Get(string[] arguments, bool? shuffle = null)
        {
            var ret = new ScanInfo();
            // Any other argument count, or two arguments with an unknown command, leaves Directory
            // null and returns an empty list.
            if (arguments.Length == 1)
            {
                ret.Directory = arguments[0];
            }
            else if (arguments.Length == 2)
            {
                var command = arguments[0].Trim(TrimChars);
                if (String.Compare(command, Commands.Shuffle, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    ret.Shuffle = true;
                    ret.Directory = arguments[1];
                }
                else if (String.Compare(command, Commands.Add, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    ret.Directory = arguments[1];
                }
            }

            if (ret.Directory == null)
            {
                return ret;
            }

            // Drive roots such as "C:\" keep their backslash; otherwise "Music\\" becomes "Music".
            if (!ret.Directory.EndsWith(":\\"))
                ret.Directory = ret.Directory.TrimEnd('\\');


            if (Directory.Exists(ret.Directory))
            {
                ret.Files = Directory.GetFiles(ret.Directory, "*.*", SearchOption.AllDirectories)
                                      .Where(p=>AudioFileReader.Files.Any(t=>p.EndsWith(t,StringComparison.OrdinalIgnoreCase))).ToList();
            }
            else if(M3UFileReader.Is(ret.Directory))
            {
                var reader = new M3UFileReader(ret.Directory);
                ret.Files = reader.Files.ToList();
                ret.Title = reader.Title;
                ret.Directory = new System.IO.FileInfo(ret.Directory).Directory.FullName;
            }
            else
            {
                ret.Files = new List<string> { ret.Directory };
                return ret;
            }

            // Shuffling happens if either the command or the caller's parameter asks for it.
            if (ret.Shuffle || (shuffle.HasValue && shuffle.Value))
            {
                ret.Files.Shuffle();
            }
            else
            {
                // Digits compare as numbers, so "2 b.mp3" sorts before "10 a.mp3". Names without a
                // prefix get double.MaxValue, placing them after unlettered numbered files in the
                // same folder.
                ret.Files = ret.Files.Select(f =>
                {
                    var filename = System.IO.Path.GetFileNameWithoutExtension(f);
                    var ext = System.IO.Path.GetExtension(f);
                    var match = NumberRegex.Match(filename);
                    return new {path =f,match,ext,filename};
                })
                    .OrderBy(p => Path.GetDirectoryName(p.path))
                    .ThenBy(p => p.match.Success ? p.match.Groups["letter"].Value : String.Empty)
                    .ThenBy(p => p.match.Success ? Convert.ToDouble(p.match.Groups["number"].Value) : double.MaxValue)
                    .ThenBy(p => p.match.Success ? p.filename.Substring(p.match.Length) : p.filename)
                    .ThenBy(p => p.ext)
                    .ThenBy(p => p.path)
                    .Select(p => p.path).ToList();
            }

            return ret;
        }

        internal class ScanInfo
        {
            public string Title;
            public string Directory;
            public bool Shuffle;
            public List<string> Files = new List<string>();
        }
    }
}
