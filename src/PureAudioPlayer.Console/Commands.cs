/*
 * Holds the command words and an extension that matches input to one, ignoring case after trimming
 * ScanFiles.TrimChars.
 */
using System;

namespace PureAudioPlayer.Console
{
  static class Commands
  {
    internal const string Uninstall = "uninstall";

    internal const string Shuffle = "shuffle";

    internal const string Add = "add";

    internal static bool IsCommand(this string value, string command)
    {
      return value.Trim(ScanFiles.TrimChars).Equals(command, StringComparison.OrdinalIgnoreCase);
    }
  }
}
