/*
 * Reads an M3U or M3U8 playlist into a title and a list of entry paths, with relative entries
 * resolved against the playlist's own folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PureAudioPlayer
{
    public sealed class M3UFileReader
    {
        private readonly string[] _files;
        private readonly string _title;

        public string[] Files
        {
            get { return _files; }
        }

        public string Title
        {
            get { return _title; }
        }

        public M3UFileReader(string filename)
        {
            var files = new List<string>(100);
            var trimChars = new[] { '"', ' ' };

            var trimLineChars = new[] { ' ', '\t', '\r', '\n' };
            var lines = File.ReadAllLines(filename)
                .Select(p => p.Trim(trimLineChars))
                .ToArray();

            var fi = new System.IO.FileInfo(filename);
            // The title defaults to the playlist's file name, extension included, unless a
            // #PLAYLIST: line overrides it.
            _title = fi.Name;
            var dirName = fi.Directory.FullName;

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Other lines starting with '#', such as #EXTM3U or #EXTINF, are skipped.
                if (line[0] == '#')
                {
                    if (line.StartsWith("#PLAYLIST:", StringComparison.OrdinalIgnoreCase))
                    {
                        _title = line.Substring(10).Trim(trimChars);
                    }

                    continue;
                }

                Uri uriResult;
                // Lines that do not parse as a URI are dropped. Absolute ones, such as a full
                // local path or a web address, are kept as written, and relative ones are joined
                // to the playlist folder.
                if (Uri.TryCreate(line, UriKind.RelativeOrAbsolute, out uriResult))
                {
                    files.Add(uriResult.IsAbsoluteUri ? line : Path.Combine(dirName, line));
                }
            }

            _files = files.ToArray();
        }

        private static string[] Extensions = new[] { ".m3u", ".m3u8" };

        public static bool Is(string filename)
        {
            // A case-insensitive extension check, so "LIST.M3U8" matches.
            return Extensions.Any(t => filename.EndsWith(t, StringComparison.OrdinalIgnoreCase));
        }
    }
}
