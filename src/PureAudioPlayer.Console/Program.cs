/*
 * Plays a queue of audio files in the console. It tries ASIO drivers first and falls back to a
 * WASAPI endpoint, then draws a progress bar, the window title and source/output format lines
 * during playback. Main handles setup, forwarding to an already running instance over a pipe, and
 * two nested playback loops. The pipe callback and the Shift-key path feed new queues into the
 * loops through shared flags (_newfiles, _filesAdd, _filesTask) under _lock, while progress
 * drawing and the provider callbacks serialise console output through _writeLock. Escape, reaching
 * the end of the queue and console control signals all leave through the same finally block, which
 * cancels background work and saves the config.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SOV.NAudio;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PureAudioPlayer.Console
{
    /// <summary>
    /// Holds all state as static fields because the pipe server, the gapless provider callbacks and
    /// the native control handler all reach into it from other threads.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Keys that end the inner key loop for the current file. Enter and DownArrow fall through
        /// to the normal index increment, which moves to the next file. Backspace and UpArrow are
        /// rewound to the previous file. Escape exits.
        /// </summary>
        private static readonly ConsoleKey[] KnownKeys = new ConsoleKey[]
        {
            ConsoleKey.Backspace, ConsoleKey.Enter,
            ConsoleKey.DownArrow, ConsoleKey.UpArrow,
            ConsoleKey.Escape
        };

        /// <summary>
        /// Roots of the scanned sources. Each is stripped from full paths to form the short file
        /// names shown on screen. Holds one entry per scan, and more after "add" merges.
        /// </summary>
        private static readonly List<string> _workingDirectory = new List<string>(1);
        /// <summary>
        /// Display name for the queue; set to null after a merge so the queue line lists the joined
        /// directories instead.
        /// </summary>
        private static string _workingTitle = null;
        /// <summary>
        /// Shown in the console title. The update check may later append " &lt; newVersion" to it.
        /// </summary>
        private static volatile string _appNameVersion;
        /// <summary>
        /// Identifier passed to the update service; it gets the same " &lt; newVersion" suffix as
        /// the display name.
        /// </summary>
        private static volatile string _appNameVersionForUpdate;

        /// <summary>
        /// True while the playback loop owns resources; the control handler spins on it so that
        /// process shutdown waits for the finally block.
        /// </summary>
        private static volatile bool _running = false;
        /// <summary>
        /// Guards the swap of _filesTask together with the _filesAdd/_newfiles flags, so the main
        /// loop never sees a half-updated request from PipeAction.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Pending directory/file scan; the main loop blocks on its result at the start of each
        /// queue.
        /// </summary>
        private static Task<ScanFiles.ScanInfo> _filesTask;
        /// <summary>
        /// Starts true so the outer loop runs once. PipeAction sets it again to interrupt the
        /// current queue, and the outer loop clears it after consuming the scan.
        /// </summary>
        private static volatile bool _newfiles = true;
        /// <summary>
        /// Whether the current queue was shuffled; shown in the title and reused when an "add"
        /// rescans.
        /// </summary>
        private static volatile bool _shuffle = false;
        /// <summary>
        /// True while newly added files are being merged into the running queue without stopping
        /// playback. It makes the loop skip disposing the provider, Init and Play for one pass.
        /// </summary>
        private static volatile bool _filesAdd = false;
        /// <summary>
        /// Set during a gapless transition so WriteProgress stops redrawing. It is cleared by the
        /// new-file callback or once playback passes three seconds.
        /// </summary>
        private static volatile bool _writeWait = false;
        /// <summary>
        /// Serialises progress drawing with the provider callbacks, which can run off the main
        /// thread.
        /// </summary>
        private static readonly object _writeLock = new object();
        /// <summary>
        /// Cancelled in the finally block and by the control handler; the pipe server, the update
        /// tasks and the wait loop all observe it.
        /// </summary>
        private static readonly CancellationTokenSource _cancellationToken = new CancellationTokenSource();

        /// <summary>
        /// Win32 API that registers a callback for console control signals such as Ctrl+C, window
        /// close, logoff and shutdown.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool SetConsoleCtrlHandler(ConsoleCtrlEventHandler handler, bool add);

        /// <summary>
        /// Signature of the native control callback; the return value tells Windows whether the
        /// signal was handled.
        /// </summary>
        private delegate bool ConsoleCtrlEventHandler(eConsoleCtrlEventType sig);
        /// <summary>
        /// Keeps the delegate reachable from a static field while native code holds a pointer to
        /// it, so the garbage collector cannot collect it.
        /// </summary>
        private static ConsoleCtrlEventHandler _consoleCtrlEventHandler;

        /// <summary>
        /// Values match the Windows console control event codes. Any value not listed, for example
        /// Ctrl+Break (1), takes the default branch.
        /// </summary>
        private enum eConsoleCtrlEventType : int
        {
            C = 0,
            Close = 2,
            Logoff = 5,
            Shutdown = 6,
        }

        /// <summary>
        /// Return codes: 0 for a normal end or after uninstall, -1 for a bad argument count, -2
        /// when the request was forwarded to a running instance or that failed.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string name = "Pure Audio Player Console";
            AssemblyName assemblyName = typeof(Program).Assembly.GetName();
            Version version = assemblyName.Version;
            // Version.ToString(2) keeps only major.minor, e.g. 3.1.
            _appNameVersion = $"{name} {version.ToString(2)}";
            _appNameVersionForUpdate = $"{assemblyName.Name}/{version.ToString(2)}";
            System.Console.Title = _appNameVersion;

            WriteLine($"{_appNameVersion}     {Update.Site}", Colors.Header);
            WriteLine("by Jon Doe aka Player1 and powered by NAudio (https://github.com/naudio/NAudio) from Alex Roe and others", Colors.Lowlight);
            WriteLine();

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            _consoleCtrlEventHandler += ConsoleCtrlEvent_Handler;
            SetConsoleCtrlHandler(_consoleCtrlEventHandler, true);

            // The uninstall command only removes the folder associations and exits, without
            // playing anything.
            if (args.Length != 0 && Commands.IsCommand(args[0], Commands.Uninstall))
            {
                if (Association.IsAdmin)
                {
                    if (Association.Del())
                        WriteLine($"The folder associations is successfully removed.", Colors.Info);
                    else
                        WriteLine($"Error on remove folder associations.", Colors.Error);
                }
                else
                {
                    WriteLine("Run command 'uninstall' as Admin to remove folder associations.", Colors.Error);
                    WriteLine();
                }

                return 0;
            }

            // Installs missing associations on every start when elevated; otherwise only prints a
            // hint and carries on.
            if (!Association.Exists)
            {
                if (Association.IsAdmin)
                {
                    if (Association.Set())
                        WriteLine($"The folder associations is successfully setted.", Colors.Info);
                    else
                        WriteLine($"Error on set or restore folder associations.", Colors.Error);
                }
                else
                {
                    WriteLine("Run as Admin to set or restore folder associations.", Colors.Error);
                    WriteLine();
                }
            }

            // Accepts either a single path or an optional leading word (such as "shuffle" or
            // "add") plus a path.
            if (args == null || args.Length == 0 || args.Length > 2)
            {
                WriteLine($"File or path doesn't specified. Press any key to continue.", Colors.Error);
                WriteLine($"run:> {new System.IO.FileInfo(Association.FileName).Name} [shuffle] \"file or path\"", Colors.Lowlight);
                System.Console.ReadKey(true);
                return -1;
            }

            // When another instance holds the named single-instance check, the arguments go to it
            // over the pipe instead of being played here.
            if (!SingleInstance.IsSingle("Pure Audio Player"))
            {
                Pipe.eCommand command = Pipe.eCommand.Play;
                // "add" with a path is sent as an Add command with the keyword removed, so the
                // running instance appends to its queue instead of replacing it.
                if (args.Length >= 2 && Commands.IsCommand(args[0], Commands.Add))
                {
                    command = Pipe.eCommand.Add;
                    args = args.Skip(1).ToArray();
                }

                // Arguments are joined with ';' and PipeAction splits them back on ';'. 250 is the
                // send timeout. If the send fails, the user is told another instance is running.
                if (!Pipe.Send(command, string.Join(";", args), 250))
                {
                    WriteLine($"{name} is running. Press any key to continue.", Colors.Error);
                    System.Console.ReadKey(true);
                }
                return -2;
            }

            // Only the first instance reaches this point and listens for Play/Add commands from
            // later launches.
            Task.Run(() => Pipe.Server(_cancellationToken, PipeAction));

            // Scanning starts before config and device setup so it overlaps with them; the main
            // loop waits on the result later.
            _filesTask = Task.Run(() => ScanFiles.Get(args));

            // The callback reports parse problems. A null result means no usable file, and
            // defaults are used instead.
            var config = Config.Read((msg) =>
            {
                WriteLine("Wrong configuration file: " + msg + Environment.NewLine, Colors.Info);
            });
            if (config == null)
                config = new Config();
            else
            {
                var text = config.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                    WriteLine("Config: " + text + Environment.NewLine, Colors.Info);
            }

            // SkipVersion from the config suppresses a version the user chose to skip; the result
            // is polled between files.
            Task<VersionInfo> updateAvail = Task.Run(() => Update.CheckNew(version.ToString(), config.SkipVersion, _appNameVersionForUpdate, args, "/setup/version.json"), _cancellationToken.Token);
            Task<bool> updateDone = null;

            var process = Process.GetCurrentProcess();
            // Pins the process to one logical processor in the middle of the range. With 8
            // processors, core = 4 - 1 = 3 and the mask is 1 << 3 = 8. With a single processor,
            // core is -1 and affinity is left unchanged.
            var core = (Environment.ProcessorCount >> 1) - 1;
            if (core >= 0)
                process.ProcessorAffinity = (IntPtr)(1 << core);
            try { process.PriorityClass = ProcessPriorityClass.High; } catch (System.ComponentModel.Win32Exception) { } // Linux: only root may raise it
            Thread.CurrentThread.Priority = ThreadPriority.Highest;

            // Cached because the progress bar width and the seek step both depend on it; it is
            // refreshed when the window is resized.
            var windowWidth = System.Console.WindowWidth;
            System.Console.CursorVisible = false;
            IWavePlayer player = null;
            GaplessWaveProvider provider = null;

            try
            {
                const string sDevices = " devices: ";
                const string sException = " exception for device '{0}': ";
                const string sCreated = " created for device '{0}'.";
                string sName = string.Empty;

                // ASIO is tried unless it is the disabled type.
                if (config.DisabledEnum != Config.eType.Asio)
                {
                    sName = Config.eType.Asio.ToString().ToUpperInvariant();
                    var names = NAudio.Wave.AsioOut.GetDriverNames();
                    if (names != null && names.Length > 0)
                    {
                        // The returned flag marks the first listed name as the configured one in
                        // the device line.
                        var sel = names.MoveToFirst(p => p.Equals(config.Asio, StringComparison.OrdinalIgnoreCase));
                        WriteLine($"{sName}{sDevices}{string.Join(", ", names.Select((p, i) => "'" + names[i] + "'" + (i == 0 && sel ? " (configured)" : string.Empty)))}.", Colors.Lowlight);

                        // Drivers are tried in list order; the first that constructs becomes the
                        // player, and a failure only logs that driver's error.
                        for (int i = 0; i < names.Length && player == null; i++)
                        {
                            string driverName = names[i];
                            try
                            {
                                // The optional sample-rate list from the config is passed straight
                                // to the output.
                                player = new SOV.NAudio.AsioOut(driverName, config.SampleRate?.Values);
                                WriteLine($"{sName}{string.Format(sCreated, driverName)}", Colors.Header);
                            }
                            catch (Exception ex)
                            {
                                WriteLine($"{sName}{string.Format(sException, driverName)}{ex.Message}", Colors.Error);
                            }
                        }
                    }
                }

                // WASAPI is only tried when no ASIO driver could be opened and WASAPI is not the
                // disabled type.
                if (config.DisabledEnum != Config.eType.Wasapi && player == null)
                {
                    sName = Config.eType.Wasapi.ToString().ToUpperInvariant();
                    try
                    {
                        using (var mmde = new MMDeviceEnumerator())
                        {
                            using (var defaultEndPoint = mmde.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                            {
                                var endPoints = mmde.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToArray();
                                // Highest average byte rate among the active render endpoints' mix
                                // formats, used to rank them.
                                var max = endPoints.Max(p => p.AudioClient.MixFormat.AverageBytesPerSecond);
                                // Three reorderings run in turn: default device, highest byte
                                // rate, then the configured name. The configured name is applied
                                // last, so when it is found it is the entry labelled
                                // "(configured)" and the one tried first.
                                endPoints.MoveToFirst(p => p.ID == defaultEndPoint.ID);
                                endPoints.MoveToFirst(p => p.AudioClient.MixFormat.AverageBytesPerSecond == max);
                                var sel = endPoints.MoveToFirst(p => p.FriendlyName.Equals(config.Wasapi, StringComparison.OrdinalIgnoreCase));

                                WriteLine($"{sName}{sDevices}{string.Join(", ", endPoints.Select((p, i) => "'" + endPoints[i].FriendlyName + "'" + (defaultEndPoint.ID == endPoints[i].ID ? " (default)" : string.Empty) + (i == 0 && sel ? " (configured)" : string.Empty)))}.", Colors.Lowlight);

                                // Remembers the endpoint the player was built on so it is the one
                                // not disposed below.
                                MMDevice device = null;
                                for (int i = 0; i < endPoints.Length && player == null; i++)
                                {
                                    var endPoint = endPoints[i];
                                    try
                                    {
                                        // Exclusive mode is requested with a 100 latency value.
                                        // SharedMode is printed afterwards, so the line shows
                                        // which mode the output actually runs in.
                                        var wasapi = new SOV.NAudio.WasapiOut(endPoint, AudioClientShareMode.Exclusive, config.SampleRate?.Values, true, 100);
                                        player = wasapi;
                                        device = endPoint;
                                        WriteLine($"{sName} {(wasapi.SharedMode ? "shared" : "exclusive")}{string.Format(sCreated, endPoint)}", Colors.Header);
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteLine($"{sName}{string.Format(sException, endPoint)}{ex.Message}", Colors.Error);
                                    }
                                }

                                // Endpoints not used by the player are released; the one in use
                                // stays with the player.
                                foreach (var endPoint in endPoints)
                                    if (device != endPoint)
                                        endPoint.Dispose();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLine($"{sName} exception: {ex.Message}", Colors.Error);
                    }
                }

                List<string> files = null;
                int filesIndex = 0;
                var sw = new Stopwatch();

                // Each pass consumes one scan result. The loop only repeats when PipeAction has
                // set _newfiles during playback, so finishing the queue ends the program.
                while (player != null && !_cancellationToken.IsCancellationRequested && _newfiles)
                {
                    lock (_lock)
                    {
                        _running = true;

                        // Blocks until the scan finishes, which may be the startup scan or one
                        // queued by PipeAction.
                        var scanInfo = _filesTask.GetAwaiter().GetResult();
                        // Without a merge request (or on the first pass) the queue is replaced and
                        // playback starts from index 0.
                        if (!_filesAdd || files == null)
                        {
                            files = scanInfo.Files;
                            _shuffle = scanInfo.Shuffle;
                            _workingTitle = scanInfo.Title;
                            _workingDirectory.Clear();
                            filesIndex = 0;
                        }
                        else
                        {
                            files.AddRange(scanInfo.Files);
                            _workingTitle = null;
                            // The index is stepped back because the inner loop already advanced
                            // past the file that is still playing. The next pass returns to that
                            // same index and resumes drawing progress for it without restarting
                            // it.
                            filesIndex--;
                        }
                        _workingDirectory.Add(scanInfo.Directory);
                        _newfiles = false;
                    }

                    if (files.Count > 1)
                    {
                        WriteLine();
                        WriteLine($"Queue: {files.Count} files at '{_workingTitle ?? string.Join("', '", _workingDirectory)}'", Colors.Highlight);
                    }
                    WriteLine($"Press 'spacebar' to pause, 'enter' to next, 'backspace' for previous, 'escape' for exit, 'context menu' for list and use the 'arrows'.", Colors.Info);

                    // Leaves early when a new queue arrives. Otherwise filesIndex runs to the end,
                    // and is moved back by Backspace/Up or by removing entries.
                    while (filesIndex < files.Count && !_newfiles)
                    {
                        WriteLine();

                        // Update status is polled with a 1 ms wait before each file, so it never
                        // holds up playback.
                        if (updateDone != null)
                        {
                            // Once a started update reports success, both tasks are dropped so the
                            // message is shown only once.
                            if (updateDone.Wait(1) && updateDone.Result)
                            {
                                WriteLine($"App is already updated to version {updateAvail.Result.Version}", Colors.Header);
                                WriteLine($"Restart the app to run the new version.");
                                WriteLine();
                                updateAvail = null;
                                updateDone = null;
                            }
                        }
                        else if (updateAvail != null)
                            if (updateAvail.Wait(1) && updateAvail.Result != null)
                            {
                                // The prompt is printed once per file while the result stays
                                // pending a decision. The Y/N/S keys are handled in the key loop.
                                WriteLine($"A new version {updateAvail.Result.Version} availible from {updateAvail.Result.Date.ToShortDateString()} with a description:", Colors.Header);

                                var lines = updateAvail.Result.Text
                                    .Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries)
                                    .Select(p => "* " + p.Trim())
                                    .ToArray();
                                foreach (var line in lines)
                                    WriteLine(line);
                                WriteLine($"Press key 'Y' to update or 'N' to skip now or 'S' to skip this version.", Colors.Info);
                                WriteLine();

                                // The suffix is added only once, even though the prompt repeats
                                // for each file.
                                if (!_appNameVersion.EndsWith(updateAvail.Result.Version))
                                {
                                    _appNameVersion = $"{_appNameVersion} < {updateAvail.Result.Version}";
                                    _appNameVersionForUpdate = $"{_appNameVersionForUpdate} < {updateAvail.Result.Version}";
                                }
                            }

                        var filepath = files[filesIndex];
                        // Strips any scanned root plus a backslash, so C:\Music\Album\01.flac
                        // under root C:\Music shows as Album\01.flac.
                        var filename = filepath.TrimStart(_workingDirectory.Select(p => p + "\\"));

                        var fi = new System.IO.FileInfo(filepath);
                        if (!fi.Exists)
                        {
                            WriteLine($"File '{filename}' doesn't exist.", Colors.Error);
                            // Post-decrement removes the entry and steps back, so the increment at
                            // the end of the loop lands on the file that moved into this slot.
                            files.RemoveAt(filesIndex--);
                        }
                        else
                        {
                            // The previous reader is released before a new one opens; during a
                            // merge the playing provider is kept.
                            if (provider != null && !_filesAdd)
                            {
                                provider.Dispose();
                                provider = null;
                            }

                            string time = null;
                            // Rounds bytes to the nearest megabyte: 5,767,168 bytes gives 5632 KB,
                            // and (5632 + 512) / 1024 = 6.
                            var filesize = (fi.Length / 1024 + 512) / 1024;
                            // Written without a newline and with the cursor restored, so the
                            // Source line below overwrites it.
                            WriteLine($"Reading {filesize} Mb '{filename}'", Colors.Lowlight, true);
                            // -1 forces the first progress draw and the first title update.
                            int prevWidth = -1;
                            int prevSeconds = -1;
                            TrackInfo prevTrack = null;
                            // Starts true and is set from the reader before the key loop. When
                            // false, the bar is overlaid with "no seeking ...".
                            bool prevSeek = true;

                            try
                            {
                                // A merge pass reuses the provider that is already playing, so no
                                // reader is opened.
                                if (!_filesAdd)
                                {
                                    // Handed to the provider for the move from one file to the
                                    // next. It draws the outgoing file's last progress state and
                                    // its track list. Then it sets _writeWait, so that the main
                                    // loop's progress drawing pauses until the new file's header
                                    // is out.
                                    Action<AudioFileReader, AudioFileReader> fromToCallback = (from, to) =>
                                    {
                                        lock (_writeLock)
                                        {
                                            WriteProgress(from, ref time, ref prevWidth, ref prevSeconds, ref prevTrack, ref prevSeek, windowWidth, config, filename, filesIndex + 1, files.Count);
                                            if (config.ShowTracks)
                                                prevTrack = Formatting.WriteTracks(from.TracksInfo, null, from.FileInfo?.Artist, true);
                                            _writeWait = true;
                                        }
                                    };

                                    // Runs with the incoming file's reader. It advances
                                    // filesIndex, because playback has moved on without going
                                    // through the loop, and prints that file's header and output
                                    // lines. It then clears _writeWait. A null reader means there
                                    // is nothing to announce.
                                    Action<AudioFileReader> toCallback = (to) =>
                                    {
                                        if (to == null)
                                            return;

                                        lock (_writeLock)
                                        {
                                            WriteLine();
                                            WriteLine();
                                            filesIndex++;
                                            filename = to.FileName.TrimStart(_workingDirectory.Select(p => p + "\\"));
                                            filesize = (new System.IO.FileInfo(to.FileName).Length / 1024 + 512) / 1024;
                                            WriteSourceFormat(to, out time, filesize, filesIndex + 1, files.Count, filename);
                                            WriteOutputFormat(player, to);
                                            _writeWait = false;
                                        }
                                    };

                                    var next = provider?.GetNext();
                                    if (next != null)
                                        provider = new GaplessWaveProvider(next, fromToCallback, toCallback);
                                    if (provider == null)
                                        provider = new GaplessWaveProvider(filepath, fromToCallback, toCallback);
                                }
                            }
                            catch (Exception ex)
                            {
                                // The broken entry is removed and continue skips the index
                                // increment, so the same slot, now holding the next file, is tried
                                // next.
                                string message = $"File '{filepath}' doesn't supported: {ex.Message}.";
                                WriteLine(message, Colors.Error);
                                ExceptionLogger.Write(message, ex);
                                files.RemoveAt(filesIndex);
                                continue;
                            }

                            // Also sets time, which the progress and title updates reuse.
                            WriteSourceFormat(provider.Current, out time, filesize, filesIndex + 1, files.Count, filename);

                            try
                            {
                                // Init binds the provider to the device once per file; a merge
                                // pass keeps the existing binding.
                                if (!_filesAdd)
                                    player.Init(provider);
                            }
                            catch (Exception ex)
                            {
                                string message = $"{player} doesn't support fileformat {provider.WaveFormat}: {ex.Message}.";
                                WriteOutput(null, message);
                                ExceptionLogger.Write(message, ex);
                                files.RemoveAt(filesIndex);
                                continue;
                            }
                            // Printed before Play so the device format line appears with the
                            // source line.
                            WriteOutputFormat(player, provider.Current);
                            // In a merge pass playback is already running, so only the flag is
                            // reset; this ends the merge.
                            if (!_filesAdd)
                                player.Play();
                            else
                                _filesAdd = false;

                            while (System.Console.KeyAvailable) System.Console.ReadKey(true);
                            // Stays null until a key is read. The loop only ends on a stop, a key
                            // listed in KnownKeys, or new files arriving.
                            ConsoleKey? key = null;
                            prevSeek = provider.Current.CanSeek;

                            do
                            {
                                // A new Play request stops the device, which ends this loop
                                // through the Stopped check below; an Add keeps it playing.
                                if (_newfiles && !_filesAdd)
                                    player.Stop();

                                if (System.Console.KeyAvailable)
                                {
                                    var keyInfo = System.Console.ReadKey(true);
                                    // Without Shift, held or repeated keys are drained and only
                                    // the last one counts. Shifted input is kept whole, because it
                                    // is read as a path below.
                                    if (keyInfo.Modifiers != ConsoleModifiers.Shift)
                                        while (System.Console.KeyAvailable)
                                            keyInfo = System.Console.ReadKey(true);

                                    // Dispatch order: space toggles pause, and the arrow keys seek
                                    // by one bar column (Length / windowWidth, e.g. 1/120 of the
                                    // stream on a 120-column window). Backspace/Enter first ask
                                    // the current reader to step back or forward. Clearing key
                                    // keeps the current file playing instead of ending the loop.
                                    key = keyInfo.Key;
                                    if (key == ConsoleKey.Spacebar)
                                    {
                                        key = null;
                                        if (player.PlaybackState == PlaybackState.Playing)
                                        {
                                            player.Pause();
                                            WriteLine("paused, press 'spacebar' to resume ... ", Colors.Error, true);
                                            // Adding a full window width guarantees prevWidth
                                            // differs from the next computed width, so the bar
                                            // overwrites the pause notice once playback resumes.
                                            prevWidth += windowWidth;
                                        }
                                        else
                                            player.Play();
                                    }
                                    else if (key == ConsoleKey.LeftArrow)
                                        provider.Current.Position -= provider.Current.Length / windowWidth;
                                    else if (key == ConsoleKey.RightArrow)
                                        provider.Current.Position += provider.Current.Length / windowWidth;
                                    else if (key == ConsoleKey.Backspace && provider.Current.Prev())
                                        key = null;
                                    else if (key == ConsoleKey.Enter && provider.Current.Next())
                                        key = null;
                                    else if ((key == ConsoleKey.Backspace || key == ConsoleKey.UpArrow) && filesIndex == 0)
                                        key = null;
                                    else if ((key == ConsoleKey.Applications || key == ConsoleKey.Oem5) && provider.Current.TrackCount > 1)
                                    {
                                        // The menu key (or the backslash key) toggles the track
                                        // list for files with more than one track; the current
                                        // track is passed for highlighting.
                                        prevTrack = Formatting.WriteTracks(provider.Current.TracksInfo, provider.Current.TrackInfo, provider.Current.FileInfo?.Artist, config.ShowTracks);
                                        config.ShowTracks = !config.ShowTracks;
                                    }
                                    else if (keyInfo.Modifiers == ConsoleModifiers.Shift)
                                    {
                                        // A burst of input starting with a shifted character is
                                        // collected as a path; 260 is only the starting capacity.
                                        StringBuilder pathBuilder = new StringBuilder(260);
                                        pathBuilder.Append(keyInfo.KeyChar);
                                        while (System.Console.KeyAvailable)
                                            pathBuilder.Append(System.Console.ReadKey(true).KeyChar);
                                        // Quote-like characters from ScanFiles.TrimChars are
                                        // removed before the existence check.
                                        var path = pathBuilder.ToString().Trim(ScanFiles.TrimChars);

                                        // An existing path is appended to the running queue
                                        // exactly as an Add command from the pipe would be.
                                        if (Directory.Exists(path) || File.Exists(path))
                                            PipeAction(Pipe.eCommand.Add, path);
                                    }
                                    else if (updateAvail != null && updateAvail.IsCompleted && updateDone == null && updateAvail.Result != null)
                                    {
                                        // Y/N/S are handled only while an update result is waiting
                                        // and no update is running. In any other state these
                                        // letters fall through with no effect.
                                        bool restart = false;
                                        if (key == ConsoleKey.Y)
                                        {
                                            // The download runs in the background; its result is
                                            // picked up by the check at the top of the file loop.
                                            updateDone = Task.Run(() => Update.Do(_appNameVersionForUpdate, "/setup/PureAudioPlayer.Console.zip"), _cancellationToken.Token);
                                            WriteLine($"Update is running ... ", Colors.Header, true);
                                            restart = true;
                                        }
                                        else if (key == ConsoleKey.N)
                                        {
                                            updateAvail.Dispose();
                                            updateAvail = null;
                                            WriteLine($"Update is skipped now.", Colors.Info, true);
                                            restart = true;
                                        }
                                        else if (key == ConsoleKey.S)
                                        {
                                            // The skipped version is written to the config, which
                                            // is saved on exit, so later update checks pass it as
                                            // SkipVersion.
                                            var ver = updateAvail.Result.Version;
                                            config.SkipVersion = ver;
                                            updateAvail.Dispose();
                                            updateAvail = null;
                                            WriteLine($"Update to version '{ver}' is skipped.", Colors.Error, true);
                                            restart = true;
                                        }

                                        // The pause keeps the message visible for a moment.
                                        // Decrementing prevWidth forces the progress bar to be
                                        // redrawn over it.
                                        if (restart)
                                        {
                                            Thread.Sleep(1000);
                                            prevWidth--;
                                        }
                                    }
                                }
                                else
                                {
                                    // Idle wait of up to 150 ms in 5 ms steps, ending early on a
                                    // key or cancellation; it sets how often progress is redrawn.
                                    sw.Restart();
                                    while (sw.ElapsedMilliseconds < 150 && !System.Console.KeyAvailable && !_cancellationToken.IsCancellationRequested)
                                    {
                                        Thread.Sleep(5);
                                    }
                                }

                                // Cancellation from the control handler is turned into Escape, so
                                // the normal exit path and the finally block run.
                                if (_cancellationToken.IsCancellationRequested)
                                    key = ConsoleKey.Escape;

                                if (player.PlaybackState == PlaybackState.Playing)
                                {
                                    // On resize, the bar width and seek step follow the new width
                                    // and the cursor is hidden again.
                                    if (windowWidth != System.Console.WindowWidth)
                                    {
                                        windowWidth = System.Console.WindowWidth;
                                        System.Console.CursorVisible = false;
                                    }

                                    // This call passes a lookup of the next file and the provider,
                                    // so WriteProgress can queue the following file shortly before
                                    // the end.
                                    WriteProgress(provider.Current, ref time, ref prevWidth, ref prevSeconds, ref prevTrack, ref prevSeek, windowWidth, config, filename, filesIndex + 1, files.Count, idx => files[idx], provider);
                                }

                                // A stopped device (end of stream, a Play request, or an error) or
                                // a key in KnownKeys ends this file's loop.
                                if (player.PlaybackState == PlaybackState.Stopped || (key != null && KnownKeys.Any(p => p == key)))
                                    break;

                            } while (!_newfiles);

                            // With the track list enabled, the full list is printed once more
                            // after the loop.
                            if (config.ShowTracks)
                                prevTrack = Formatting.WriteTracks(provider.Current.TracksInfo, null, provider.Current.FileInfo?.Artist, true);
                            // Moves past the progress or "no seeking" line that was drawn with the
                            // cursor restored.
                            if (prevWidth > 0 || !prevSeek)
                                WriteLine();

                            // A read error recorded by the reader removes the file; the
                            // post-decrement keeps the later increment on the next entry.
                            if (provider.Current.Exception != null)
                            {
                                WriteOutput(null, provider.Current.Exception.Message);
                                files.RemoveAt(filesIndex--);
                            }

                            // Leaving early (keys, cancel) stops and releases the current file;
                            // during a merge playback must continue, so nothing is touched.
                            if (player.PlaybackState != PlaybackState.Stopped && !_filesAdd)
                            {
                                player.Stop();
                                provider.Dispose();
                                provider = null;
                            }

                            if (key == ConsoleKey.Escape)
                                return 0;

                            // Together with the increment below, this moves back one file. From
                            // index 3: 3 - 2 = 1, then + 1 = 2.
                            if (key == ConsoleKey.Backspace || key == ConsoleKey.UpArrow)
                                filesIndex -= (filesIndex > 0 ? 2 : 1);
                        }

                        // Also reached after a merge pass, which the outer loop offsets with its
                        // decrement.
                        filesIndex++;
                    }
                }
            }
            finally
            {
                // Stops the pipe server and the update tasks that were given this token.
                _cancellationToken.Cancel();

                player?.Dispose();
                provider?.Dispose();

                // Saves the config, including a SkipVersion chosen in the key loop.
                config.Save();

                // Acquires and then releases the single-instance mutex, if one was created.
                if (SingleInstance.Mutex != null && SingleInstance.Mutex.WaitOne())
                    SingleInstance.Mutex.ReleaseMutex();

                // Lets a waiting control handler return, so the process can terminate.
                _running = false;
            }

            // Neither ASIO nor WASAPI produced a player, so the loops never ran.
            if (player == null)
            {
                WriteLine($"Audio device doesn't found. Press any key to continue.", Colors.Error);
                System.Console.ReadKey(true);
            }
            return 0;
        }

        /// <summary>
        /// Prints the header line for a file and refreshes the title. It returns the formatted
        /// total time through time, for the later progress and title updates.
        /// </summary>
        private static void WriteSourceFormat(AudioFileReader file, out string time, long filesize, int current, int count, string filename)
        {
            time = Formatting.FormatTime(file.TotalTime);

            var sSourceRate = string.Empty;
            var dataSize = file.DataSize;
            // Bytes × 8 / milliseconds gives kilobits per second: 40,000,000 bytes over 200,000 ms
            // is 320,000,000 / 200,000 = 1600 kbps. It is skipped when either value is zero.
            if (dataSize > 0 && file.TotalTime.TotalMilliseconds > 0)
                sSourceRate = Math.Round(dataSize * 8 / file.TotalTime.TotalMilliseconds).ToString() + " kbps | ";

            Formatting.UpdateTitle(file, file.TrackInfo, time, current, count, filename, _appNameVersion, _shuffle);
            // The "format" entry goes into the main line; the remaining source entries are listed
            // separately below.
            var format = file.SourceInfo.Where(p => p.Key == "format").Select(p => p.Value).FirstOrDefault();
            var sFormat = string.Empty;
            if (!string.IsNullOrEmpty(format))
                sFormat = format + " | ";

            WriteLine($"Source: {time} | {filesize} Mb | {sSourceRate}{sFormat}{filename}", Colors.Highlight);

            if (!string.IsNullOrWhiteSpace(file.CueError))
                WriteLine("Cue file read error: " + file.CueError + ".", Colors.Error);

            var info = file.SourceInfo.Where(p => p.Key != "format").ToArray();
            if (info.Length > 0)
                WriteLine("Source: " + string.Join(", ", info.Select(t => t.Key + " = " + t.Value)), Colors.Lowlight);
        }

        /// <summary>
        /// Prints the chain from the file's source format to the device format and flags "PURE"
        /// when no conversion or resampling happens.
        /// </summary>
        private static void WriteOutputFormat(IWavePlayer player, AudioFileReader file)
        {
            var pure = true;
            // sr is the format of the file itself; dr is the format the output device runs at.
            var sr = file.SourceWaveFormat;
            var dr = (player as SOV.NAudio.IWaveFormat).WaveFormat;
            // dp is the player's output bit depth and dt the device format's bit depth; when they
            // differ, dp is shown in parentheses.
            var dp = player.OutputWaveFormat.BitsPerSample;
            var dt = dr.BitsPerSample;
            var @is = "=>";
            // Each part shows source=>device only where they differ. A 24-bit stereo 44100 Hz file
            // on a 32-bit 48000 Hz device gives "Pcm 24=>32 bit | 2 x 44100=>48000 Hz".
            var sDevice = sr.Encoding.ToString() + (sr.Encoding != dr.Encoding ? @is + dr.Encoding.ToString() : string.Empty) + " " + sr.BitsPerSample.ToString() + (sr.BitsPerSample != dr.BitsPerSample ? @is + dr.BitsPerSample.ToString() : string.Empty) + (dp != dt ? $"({dp})" : string.Empty) + $" bit | {sr.Channels}" + (sr.Channels != dr.Channels ? @is + dr.Channels.ToString() : string.Empty) + $" x {sr.SampleRate}" + (sr.SampleRate != dr.SampleRate ? @is + dr.SampleRate.ToString() : string.Empty) + " Hz";

            // Not pure when the reader's bits exceed the device's, or when rate or encoding
            // differ. DSD carried to a DoP device counts as unchanged.
            if (file.WaveFormat.BitsPerSample > dr.BitsPerSample || (((file.WaveFormat.SampleRate != dr.SampleRate || file.WaveFormat.Encoding != dr.Encoding || file.SourceWaveFormat.Encoding != dr.Encoding) && !(file.WaveFormat.Encoding == WaveFormatEncoding.DSD && dr.Encoding == WaveFormatEncoding.DoP))))
                pure = false;

            // Only the two output types created in Main can reach this point, so the cast below
            // covers the WASAPI case.
            bool resampler = false;
            if (player is SOV.NAudio.AsioOut)
            {
                if ((player as SOV.NAudio.AsioOut).ResamplerUsed)
                {
                    resampler = true;
                    pure = false;
                }
            }
            else if ((player as SOV.NAudio.WasapiOut).ResamplerUsed)
            {
                resampler = true;
                pure = false;
            }

            // A resampler is reported as the red note; otherwise only the format line, with PURE
            // when it applies.
            WriteOutput(sDevice, resampler ? "Used a resampler" : null, pure);
        }

        /// <summary>
        /// Draws the progress bar and updates the title each second. It also queues the next file
        /// for gapless playback near the end. The ref parameters carry redraw state across calls,
        /// so output is only written when something visible changes.
        /// </summary>
        private static void WriteProgress(AudioFileReader file, ref string time, ref int prevWidth, ref int prevSeconds, ref TrackInfo prevTrack, ref bool prevSeek, int windowWidth, Config config, string filename, int next, int count, Func<int, string> nextFilename = null, GaplessWaveProvider provider = null)
        {
            lock (_writeLock)
            {
                // Whole seconds keep redraws and title updates at once per second.
                int currSeconds = (int)(file.CurrentTime.TotalSeconds);
                var totalTime = file.TotalTime;
                var totalSeconds = (int)totalTime.TotalSeconds;
                // After three seconds into a new file the transition pause is lifted even if the
                // announcing callback did not clear it.
                if (currSeconds > 3 && _writeWait)
                {
                    _writeWait = false;
                }

                if (!_writeWait)
                {
                    int width = 0;
                    // Proportional fill: on a 120-column window, 60 s into a 240 s file gives 120
                    // × 60 / 240 = 30 '#' characters. A zero-length total leaves the bar empty.
                    if (totalSeconds > 0)
                        width = windowWidth * currSeconds / totalSeconds;
                    // Clamped to 0..windowWidth so a position past the reported total cannot
                    // overflow the line.
                    width = Math.Min(Math.Max(0, width), windowWidth);

                    // Redraws when the width changes or when a stream becomes seekable, so the "no
                    // seeking" overlay is removed.
                    if (prevWidth != width || (!prevSeek && prevSeek != file.CanSeek))
                    {
                        var strpr = windowWidth - width;
                        // On Windows versions with major number 6 or lower, the line is written
                        // one character shorter than the window.
                        if (Environment.OSVersion.Version.Major <= 6)
                        {
                            strpr--;
                            if (strpr < 0)
                                strpr = 0;
                        }

                        string str = new string('#', width) + new string(' ', strpr);
                        prevWidth = width;

                        // Once seeking becomes possible the total time is formatted again for the
                        // title.
                        if (!prevSeek && prevSeek != file.CanSeek)
                        {
                            prevSeek = file.CanSeek;
                            time = Formatting.FormatTime(file.TotalTime);
                        }

                        // The notice overwrites the start of the bar instead of extending the
                        // line.
                        if (!prevSeek)
                        {
                            var nos = "no seeking ...";
                            str = nos + str.Substring(nos.Length);
                        }

                        WriteLine(str, Colors.Lowlight, true);
                    }
                }

                // The title is refreshed each second even during a transition. prevSeconds only
                // advances when not waiting, so the first update after the wait runs again.
                if (prevSeconds != currSeconds)
                {
                    var ti = file.TrackInfo;
                    Formatting.UpdateTitle(file, ti, time, next, count, filename, _appNameVersion, _shuffle);

                    if (!_writeWait)
                    {
                        prevSeconds = currSeconds;

                        if (config.ShowTracks)
                        {
                            // Reference comparison: the list is reprinted only when the reader
                            // hands out a different track object.
                            if (!object.ReferenceEquals(prevTrack, ti))
                                prevTrack = Formatting.WriteTracks(file.TracksInfo, ti, file.FileInfo?.Artist, false);
                        }
                    }

                    // Within three seconds of the end, the next file is queued once. next is the
                    // 1-based number of the current file, so files[next] is the following entry in
                    // the 0-based list.
                    if (provider != null && currSeconds + 3 >= totalSeconds && next < count && !provider.HasNext)
                        provider.SetNext(nextFilename(next));
                }
            }
        }

        /// <summary>
        /// Colored console write used everywhere. restorePosition writes without a newline and puts
        /// the cursor back, so the next write overwrites the same spot (progress, notices).
        /// </summary>
        private static void WriteLine(string message = null, Colors? color = null, bool restorePosition = false)
        {
            try
            {
                // Saved before writing; SetCursorPosition in finally returns here.
                int cleft = System.Console.CursorLeft;
                int ctop = System.Console.CursorTop;

                try
                {
                    // Up to three attempts. Only the last failed attempt prints its exception
                    // text, in red.
                    int try_it = 3;
                    while (try_it-- > 0)
                    {
                        try
                        {
                            if (color.HasValue)
                                System.Console.ForegroundColor = (ConsoleColor)color.Value;
                            if (restorePosition)
                                System.Console.Write(message);
                            else
                                System.Console.WriteLine(message);
                            // Ends the retry loop after a successful write.
                            try_it = 0;
                        }
                        catch (Exception ex)
                        {
                            if (try_it == 0)
                            {
                                System.Console.ForegroundColor = ConsoleColor.Red;
                                if (restorePosition)
                                    System.Console.Write(ex.Message);
                                else
                                    System.Console.WriteLine(ex.Message);
                            }
                        }
                    }
                }
                finally
                {
                    // Color and cursor are restored even when every attempt fails.
                    if (color.HasValue)
                        System.Console.ResetColor();
                    if (restorePosition)
                        System.Console.SetCursorPosition(cleft, ctop);
                }
            }
            catch 
            {

            }
        }

        /// <summary>
        /// Prints the "Output:" line. The label is green when pure, red when there is a red
        /// message, and the default color otherwise. The white part is the format text, followed by
        /// either "PURE sound" or the red note.
        /// </summary>
        private static void WriteOutput(string messageWhite = null, string messageRed = null, bool pure = false)
        {
            try
            {
                try
                {
                    try
                    {
                        bool ifw = !string.IsNullOrWhiteSpace(messageWhite);
                        bool ifr = !string.IsNullOrWhiteSpace(messageRed);

                        if (pure)
                            System.Console.ForegroundColor = ConsoleColor.Green;
                        else if (ifr)
                            System.Console.ForegroundColor = ConsoleColor.Red;
                        else
                            System.Console.ResetColor();
                        System.Console.Write("Output: ");

                        if (ifw)
                        {
                            System.Console.ResetColor();
                            System.Console.Write(messageWhite);
                        }

                        // The separator appears only when a second part follows the format text.
                        if (ifw && (ifr || pure))
                            System.Console.Write(" | ");

                        if (pure)
                        {
                            System.Console.ForegroundColor = ConsoleColor.Magenta;
                            System.Console.Write("PURE");
                            System.Console.ForegroundColor = ConsoleColor.Green;
                            System.Console.WriteLine(" sound");
                        }
                        else if (ifr)
                        {
                            System.Console.ForegroundColor = ConsoleColor.Red;
                            // Ensures exactly one trailing period when the red text stands alone.
                            // "No format support." trims to "No format support" and gets one "."
                            // back. With format text before it, no period is added.
                            System.Console.WriteLine(messageRed.TrimEnd('.') + (ifw ? "" : "."));
                        }
                        else System.Console.WriteLine();
                    }
                    catch (Exception ex)
                    {
                        // Failures print their message in red; the outer catch swallows anything
                        // thrown while doing so.
                        System.Console.ForegroundColor = ConsoleColor.Red;
                        System.Console.WriteLine(ex.Message);
                    }
                }
                finally
                {
                    // Always resets the color so later writes don't inherit red, green or magenta.
                    System.Console.ResetColor();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the pipe server's thread for commands from other instances, and on the main
        /// thread for Shift-typed paths. It only schedules a scan and raises flags; the playback
        /// loops act on them.
        /// </summary>
        private static void PipeAction(Pipe.eCommand command, string argument)
        {
            switch (command)
            {
                case Pipe.eCommand.Play:
                case Pipe.eCommand.Add:
                    lock (_lock)
                    {
                        // Add keeps playback running and merges; Play replaces the queue and stops
                        // the device in the key loop.
                        _filesAdd = command == Pipe.eCommand.Add;
                        // Only a finished previous scan is disposed.
                        if (_filesTask?.IsCompleted == true)
                            _filesTask.Dispose();
                        // A plain Play turns shuffle off; Add keeps the current shuffle setting
                        // for the new files.
                        if (command == Pipe.eCommand.Play)
                            _shuffle = false;
                        // The argument is split on ';', which reverses the join done by the
                        // sending instance.
                        _filesTask = Task.Run(() => ScanFiles.Get(argument.Split(';'), _shuffle));
                        // Set last, inside the lock, so the main loop sees the new task and the
                        // Add flag before it reacts to _newfiles.
                        _newfiles = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows the full exception and waits for a key, so the text stays readable before the
        /// process goes down.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var error = e.ExceptionObject as Exception;
            WriteLine("UnhandledException: " + error?.ToString(), Colors.Error);
            WriteLine($"Please, send screen to developer. Press any key to continue.", Colors.Error);
            System.Console.ReadKey(true);
        }

        /// <summary>
        /// Cancels playback and busy-waits until the finally block in Main has cleared _running, so
        /// the device and config are handled before exit.
        /// </summary>
        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            _cancellationToken.Cancel();
            // Polled every millisecond; _running is volatile, so the change made on the main
            // thread is seen.
            while (_running)
                Thread.Sleep(1);
        }

        /// <summary>
        /// Called by Windows on its own thread for console control signals.
        /// </summary>
        private static bool ConsoleCtrlEvent_Handler(eConsoleCtrlEventType type)
        {
            switch (type)
            {
                case eConsoleCtrlEventType.C:
                case eConsoleCtrlEventType.Close:
                case eConsoleCtrlEventType.Logoff:
                case eConsoleCtrlEventType.Shutdown:
                    // All four listed signals share one path: cancel and wait for cleanup.
                    CurrentDomain_ProcessExit(null, null);
                    // Returning false passes the signal on to the next handler, which by default
                    // ends the process after cleanup has finished.
                    return false;
                default:
                    return false;
            }
        }
    }
}
