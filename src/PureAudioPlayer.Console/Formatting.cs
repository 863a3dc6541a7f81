/*
 * Turns playback state into text for the console. FormatTime renders times as minutes and seconds
 * and is shared by both other methods. UpdateTitle puts together a window title from playlist
 * position, elapsed and remaining time, the track and file tags, then the app name. WriteTracks
 * prints a track list below the cursor, or blanks it out, and returns the cursor to where it was.
 */
using System;
using NAudio.Wave;
using System.Globalization;

namespace PureAudioPlayer.Console
{
  static class Formatting
  {
    public const string TitleSeparator = " | ";
    public const string TitleDivider = "/";

    /// <summary>
    /// Minutes aren't wrapped at an hour: 125 minutes 5 seconds gives "125:05", and minus 75
    /// seconds gives "-01:15" with a ':' separator.
    /// </summary>
    internal static string FormatTime(TimeSpan ts)
    {
      var minus = string.Empty;
      if (ts < TimeSpan.Zero)
      {
        minus = "-";
        ts = TimeSpan.Zero - ts;
      }
      return minus + ((int)ts.TotalMinutes).ToString("00") + CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator + ts.ToString("ss");
    }

    internal static void UpdateTitle(AudioFileReader file, TrackInfo track, string time, int current, int count, string filename, string appName, bool shuffle)
    {
      var t1 = file.CurrentTime;
      var t2 = file.TotalTime - t1;

      // Starts as "current/count | elapsed/time/remaining | ", where time is the caller's text
      // placed between the two computed times.
      string title = current.ToString() + "/" + count.ToString() + TitleSeparator;
      title += FormatTime(t1) + "/" + time + "/" + FormatTime(t2) + TitleSeparator;
      if (track == null)
        title += filename + TitleSeparator;
      else
      {
        // && binds before ||, so the number is shown when shuffling, when it differs from the
        // playlist position in a file of at most one track, or when the file's track count differs
        // from the playlist count and isn't 1.
        if (track.Number > 0 &&
            (shuffle || track.Number != current && file.TrackCount <= 1 ||
             file.TrackCount != count && file.TrackCount != 1))
        {
          title += track.Number;
          if (file.TrackCount > 1)
            title += "/" + file.TrackCount;
          title += TitleSeparator;

          if (track.Length > TimeSpan.Zero)
          {
            // Reuses t2 for time inside the track: with Start 3:00, Length 4:00 and position 5:30
            // this shows 02:30/04:00/01:30.
            t2 = t1 - track.Start;
            var t3 = track.Start + track.Length - t1;
            title += FormatTime(t2) + "/" + FormatTime(track.Length) + "/" + FormatTime(t3) + TitleSeparator;
          }
        }

        var tag = file.FileInfo;
        if (tag != null)
        {
          if (tag.Disk != null)
            title += "CD" + tag.Disk + TitleSeparator;

          // Year 1999 and YearPublish 2005 give "1999/2005", equal years show once, and a publish
          // year alone shows alone.
          if (tag.Year > 0 || tag.YearPublish > 0)
          {
            if (tag.Year > 0)
              title += tag.Year;
            if (tag.Year != tag.YearPublish && tag.YearPublish > 0)
              title += (tag.Year > 0 ? TitleDivider : string.Empty) + tag.YearPublish;
            title += TitleSeparator;
          }

          if (tag.Artist != null)
            title += tag.Artist + TitleSeparator;

          if (tag.Title != null)
            title += tag.Title + TitleSeparator;
        }

        // The track performer is added when there is no tag, or when it differs from the tag
        // artist ignoring case.
        if (tag == null || track.Performer != null && string.Compare(tag.Artist, track.Performer, true) != 0)
          title += track.Performer + TitleSeparator;

        if (track.Title != null)
          title += track.Title + TitleSeparator;
      }
      title += appName;

      // Setting the title is tried up to three times; success sets the counter to 0 to end the
      // loop, and only the third failure shows the exception message as the title.
      var retrycount = 3;
      while (retrycount-- > 0)
        try
        {
          System.Console.Title = title;
          retrycount = 0;
        }
        catch (Exception ex)
        {
          if (retrycount == 0)
            try
            {
              System.Console.Title = ex.Message;
            }
            catch { }
        }
    }

    /// <summary>
    /// Always returns current as given; with no tracks or only one, nothing is printed.
    /// </summary>
    internal static TrackInfo WriteTracks(TrackInfo[] tracks, TrackInfo current, string performer, bool clear = false)
    {
      if (tracks == null || tracks.Length <= 1)
        return current;

      try
      {
        var left = System.Console.CursorLeft;
        var top = System.Console.CursorTop;
        try
        {
          System.Console.ForegroundColor = ConsoleColor.DarkGray;

          int lengthfield = tracks.Length.ToString().Length;
          var disk_length = TimeSpan.Zero;
          System.Console.WriteLine();
          foreach (var item in tracks)
          {
            disk_length += item.Length;
            string inf = " " + item.Number.ToString().PadLeft(lengthfield, '0') + 
              TitleSeparator + FormatTime(item.Length) +
              (string.IsNullOrWhiteSpace(item.Performer) || string.Equals(performer, item.Performer, StringComparison.OrdinalIgnoreCase)
                ? string.Empty : TitleSeparator + item.Performer) +
              (string.IsNullOrWhiteSpace(item.Title) ? string.Empty : TitleSeparator + item.Title);

            if (clear)
              inf = new string(' ', inf.Length);

            // The current track is found by reference and shown in white, then the colour goes
            // back to dark gray.
            if (!clear && ReferenceEquals(item, current))
              System.Console.ForegroundColor = ConsoleColor.White;

            System.Console.WriteLine(inf);

            if (!clear && ReferenceEquals(item, current))
              System.Console.ForegroundColor = ConsoleColor.DarkGray;
          }

          // The prefix " " + number + " | " + "mm:ss" is lengthfield + 9 characters, so the padded
          // total lines up under the track times.
          string length = FormatTime(disk_length).PadLeft(lengthfield + 9, ' ');
          if (clear)
            length = new string(' ', length.Length);
          System.Console.Write(length);
        }
        catch (Exception ex)
        {
          // A failure while printing is shown in red at the cursor instead of the list.
          System.Console.ForegroundColor = ConsoleColor.Red;
          System.Console.Write(ex.Message);
        }
        finally
        {
          System.Console.ResetColor();
          // The cursor returns to its starting place so later output continues there; any failure
          // here or in reading the cursor is swallowed by the outer catch.
          System.Console.SetCursorPosition(left, top);
        }
      }
      catch { }
      return current;
    }
  }
}
