/*
 * Runs the disk tool's command-line mode and defines a small always-on-top overlay window for
 * drive status. RunAsync first parses the arguments with Args, then builds a CliOutput from them,
 * which opens any output file and sets up the console. It then sends the chosen command to
 * DiskService and writes the result through CliOutput as a compact text line or as JSON. Exit
 * codes are 0 for success, 1 for a failed operation or an exception, 2 for a usage error and 130
 * for cancellation. DiskOsdWindow only shows DriveSnapshot and PhysicalDiskSnapshot values that it
 * is given.
 */
using System.IO; using System.Linq;
using System.Text.Json; using System.Windows; using System.Windows.Media; using System.Windows.Controls;
using DiskForgeUltimate.Models;
using DiskForgeUltimate.Services;

namespace DiskForgeUltimate
{
    public static class CliHost
    {
        public const string Help =
            "DiskForge Ultimate CLI\r\n\r\n" +
            "USAGE\r\n  \"DiskForge Ultimate.exe\" --cli <command> [options]\r\n\r\n" +
            "COMMANDS\r\n  status\r\n  scan-cleanup\r\n  clean --yes [--dry-run]\r\n  auto-clean --yes [--dry-run] [--min-mb 100]\r\n" +
            "  large-files [--root C:] [--min-mb 250] [--limit 100]\r\n  duplicates [--root C:] [--min-mb 10] [--max-files 100000]\r\n" +
            "  trim-status\n  volumes\n  bitlocker\n  filesystem-health [--drive C:]\n  smart\n  optimize [--drive C:] [--dry-run]\r\n" +
            "  benchmark [--drive C:] [--mb 64]\r\n  monitor [--threshold 90] [--interval 30] [--duration SECONDS] [--once]\r\n" +
            "          [--auto-clean --yes --trigger-seconds 30 --cooldown 1800 --min-mb 100]\r\n\r\n" +
            "OUTPUT\r\n  --json  --quiet  --verbose  --output PATH\r\n\r\n" +
            "CLI mode never creates the dashboard, OSD, Resource Pet or tray icon.";

        /// <summary>
        /// Case-insensitive, so IsRequest treats a bare "Status" the same as "status".
        /// </summary>
        private static readonly HashSet<string> Commands = new(StringComparer.OrdinalIgnoreCase)
        {
            "help", "status", "scan-cleanup", "clean", "auto-clean", "large-files", "duplicates",
            "trim-status", "volumes", "bitlocker", "filesystem-health", "smart",
            "optimize", "benchmark", "monitor"
        };

        /// <summary>
        /// True if --cli, --help or -h appears anywhere, or if the first argument without a leading
        /// dash is a known command. For example, ["status","--json"] gives true, while
        /// ["--root","C:"] gives false because "C:" is not a command.
        /// </summary>
        public static bool IsRequest(string[] args) =>
            args.Any(x => x == "--cli" || x == "--help" || x == "-h") ||
            (args.FirstOrDefault(x => !x.StartsWith('-')) is { } c && Commands.Contains(c));

        public static async Task<int> RunAsync(string[] raw)
        {
            // CliOutput is built before the try block, so a failure while creating the --output
            // file propagates to the caller instead of becoming exit code 1. The using disposes
            // the file when the method returns.
            var args = new Args(raw); using var output = new CliOutput(args);
            // Cancellation maps to exit code 130. Any other exception writes "ERROR" plus its
            // message and returns 1.
            try
            {
                // With no command, help is printed. A DiskService is still created for every
                // command.
                var command = args.Command ?? "help"; var service = new DiskService();
                switch (command.ToLowerInvariant())
                {
                    case "help": output.Write(Help); return 0;
                    case "status":
                        var drives = service.CaptureDrives(); var disks = await service.CapturePhysicalDisksAsync();
                        output.Result(new { ok=true, drives, physical=disks }, $"OK STATUS drives={drives.Count} ready={drives.Count(d=>d.Ready)}"); return 0;
                    case "scan-cleanup":
                        var found = await service.ScanCleanupAsync(output.Progress());
                        output.Result(new { ok=true, totalBytes=found.Sum(x=>x.SizeBytes), categories=found }, $"OK SCAN-CLEANUP categories={found.Count} bytes={found.Sum(x=>x.SizeBytes)}"); return 0;
                    case "clean":
                        // --yes is required even when --dry-run is given. Without it nothing is
                        // scanned and the exit code is 2.
                        if (!args.Flag("yes")) { output.Write("ERROR clean requires --yes. Run scan-cleanup first."); return 2; }
                        var candidates = await service.ScanCleanupAsync(output.Progress());
                        // Only categories whose Risk is exactly "SAFE" are marked Selected. The
                        // whole list is passed on, with Selected showing which items are chosen.
                        foreach (var item in candidates) item.Selected = item.Risk == "SAFE";
                        // Dry run reports only the selected categories and their total size, then
                        // returns without cleaning.
                        if (args.Flag("dry-run")) { output.Result(new { ok=true, dryRun=true, totalBytes=candidates.Where(x=>x.Selected).Sum(x=>x.SizeBytes), categories=candidates.Where(x=>x.Selected) }, $"OK DRY-RUN bytes={candidates.Where(x=>x.Selected).Sum(x=>x.SizeBytes)}"); return 0; }
                        var result = await service.CleanAsync(candidates, output.Progress()); return output.Operation(result);
                    case "auto-clean":
                        if (!args.Flag("yes")) { output.Write("ERROR auto-clean requires --yes. Use --dry-run to preview safely."); return 2; }
                        // Unlike clean, non-SAFE items are dropped from the list here rather than
                        // left unselected.
                        var autoCandidates = (await service.ScanCleanupAsync(output.Progress())).Where(x => x.Risk == "SAFE").ToList();
                        var bytes = autoCandidates.Sum(x=>x.SizeBytes);
                        // Megabytes become bytes with 1048576, so the default 100 gives
                        // 104,857,600.
                        var minimum = args.Long("min-mb", 100) * 1048576L;
                        if (args.Flag("dry-run")) { output.Result(new { ok=true, dryRun=true, meetsMinimum=bytes >= minimum, totalBytes=bytes, categories=autoCandidates }, $"OK AUTO-CLEAN-DRY-RUN bytes={bytes} minimum={minimum}"); return 0; }
                        // Falling below the minimum is not an error: it reports cleaned=false and
                        // exits 0.
                        if (bytes < minimum) { output.Result(new { ok=true, cleaned=false, totalBytes=bytes, minimumBytes=minimum }, $"OK AUTO-CLEAN-SKIPPED bytes={bytes} minimum={minimum}"); return 0; }
                        return output.Operation(await service.CleanAsync(autoCandidates, output.Progress()));
                    case "large-files":
                        // Default root is the root of the system directory, for example "C:\".
                        var root = args.Value("root") ?? Path.GetPathRoot(Environment.SystemDirectory)!;
                        // Default --min-mb 250 is 262,144,000 bytes. --limit is cast to int.
                        var files = await service.FindLargeFilesAsync(root, args.Long("min-mb", 250) * 1048576L, (int)args.Long("limit", 100), output.Progress());
                        output.Result(new { ok=true, root, files }, $"OK LARGE-FILES count={files.Count}"); return 0;
                    case "duplicates":
                        var dupeRoot = args.Value("root") ?? Path.GetPathRoot(Environment.SystemDirectory)!; var groups = await service.FindDuplicatesAsync(dupeRoot, args.Long("min-mb", 10) * 1048576L, (int)args.Long("max-files", 100000), output.Progress());
                        output.Result(new { ok=true, root=dupeRoot, recoverableBytes=groups.Sum(x=>x.RecoverableBytes), groups }, $"OK DUPLICATES groups={groups.Count} recoverable_bytes={groups.Sum(x=>x.RecoverableBytes)}"); return 0;
                    // These report commands return 0 or 1 from OperationResult.Success through
                    // Operation.
                    case "trim-status": return output.Operation(await service.TrimStatusAsync());
                    case "volumes": return output.Operation(await service.VolumeReportAsync());
                    case "bitlocker": return output.Operation(await service.BitLockerReportAsync());
                    case "filesystem-health":
                        var fsRoot = args.Value("drive") ?? Path.GetPathRoot(Environment.SystemDirectory)!; return output.Operation(await service.FileSystemReportAsync(fsRoot));
                    case "smart": return output.Operation(await service.SmartReportAsync());
                    case "optimize":
                        var drive = args.Value("drive") ?? Path.GetPathRoot(Environment.SystemDirectory)!; return output.Operation(await service.OptimizeAsync(drive, args.Flag("dry-run")));
                    case "benchmark":
                        return output.Operation(await service.BenchmarkAsync(args.Value("drive") ?? Path.GetPathRoot(Environment.SystemDirectory)!, (int)args.Long("mb", 64)));
                    case "monitor":
                        // A duration of 0 means the loop runs until the process stops it, unless
                        // --once is given.
                        var interval = (int)args.Long("interval", 30); var threshold = (int)args.Long("threshold", 90);
                        var trigger = (int)args.Long("trigger-seconds", 30); var cooldown = (int)args.Long("cooldown", 1800);
                        var duration = args.Long("duration", 0); var monitorMinimum = args.Long("min-mb", 100) * 1048576L;
                        // aboveSince marks when the current unbroken run above the threshold
                        // began. lastClean starts at MinValue, so the cooldown never blocks the
                        // first clean.
                        var started = DateTime.UtcNow; DateTime? aboveSince = null; var lastClean = DateTime.MinValue; var monitorAuto = args.Flag("auto-clean");
                        // This check happens after all values are read but before any sampling.
                        if (monitorAuto && !args.Flag("yes")) { output.Write("ERROR monitor --auto-clean requires --yes."); return 2; }
                        while (true)
                        {
                            // Samples only ready drives and follows the one with the highest
                            // UsedPercent. If no drive is ready, the cycle just waits.
                            var worst = service.CaptureDrives().Where(x=>x.Ready).OrderByDescending(x=>x.UsedPercent).FirstOrDefault();
                            if (worst is not null)
                            {
                                var exceeds = worst.UsedPercent >= threshold;
                                output.Write($"{DateTime.Now:O} DRIVE {worst.Root} used={worst.UsedPercent:F1}% free={worst.FreeBytes} alert={exceeds.ToString().ToLowerInvariant()}");
                                // Keeps the first time the threshold was exceeded and clears it as
                                // soon as a sample falls below. With threshold 90, interval 30 and
                                // trigger 30, a first sample at 92% sets aboveSince, and the next
                                // sample 30 seconds later reaches the trigger.
                                aboveSince = exceeds ? aboveSince ?? DateTime.UtcNow : null;
                                if (monitorAuto && aboveSince is not null && (DateTime.UtcNow - aboveSince.Value).TotalSeconds >= trigger &&
                                    (DateTime.UtcNow - lastClean).TotalSeconds >= cooldown)
                                {
                                    var safe = (await service.ScanCleanupAsync(output.Progress())).Where(x=>x.Risk == "SAFE").ToList();
                                    // Both timers reset even when the clean is skipped below, so a
                                    // skipped attempt still starts the cooldown and needs a fresh
                                    // trigger period.
                                    var safeBytes = safe.Sum(x=>x.SizeBytes); lastClean = DateTime.UtcNow; aboveSince = null;
                                    // Operation's exit code is ignored here, and monitoring
                                    // continues whether the clean fails or succeeds.
                                    if (safeBytes >= monitorMinimum) output.Operation(await service.CleanAsync(safe, output.Progress()));
                                    else output.Write($"AUTO-CLEAN SKIPPED bytes={safeBytes} minimum={monitorMinimum}");
                                }
                            }
                            // --once takes one sample and exits without waiting.
                            if (args.Flag("once")) break;
                            await Task.Delay(TimeSpan.FromSeconds(interval));
                            // Duration is checked only after the delay, so the loop may run up to
                            // one interval past it. With duration 45 and interval 30, samples are
                            // taken at 0 and 30 seconds, then the loop stops at 60.
                            if (duration > 0 && (DateTime.UtcNow - started).TotalSeconds >= duration) break;
                        }
                        return 0;
                    // Exit code 2 marks an unknown command, the same as a missing --yes.
                    default: output.Write("ERROR unknown command: " + command); return 2;
                }
            }
            catch (OperationCanceledException) { return 130; }
            catch (Exception ex) { output.Write("ERROR " + ex.Message); return 1; }
        }
    }

    internal sealed class Args
    {
        private readonly Dictionary<string,string?> _values = new(StringComparer.OrdinalIgnoreCase);
        public string? Command { get; }
        public Args(string[] raw)
        {
            // --cli is removed wherever it appears.
            var items = raw.Where(x => x != "--cli").ToList();
            // --help or -h wins over any command. Otherwise the first item without a leading dash
            // becomes the command and is removed. An option value placed before the command, such
            // as "--root C:", is therefore taken as the command.
            if (items.Any(x => x is "--help" or "-h")) Command = "help";
            else { var i = items.FindIndex(x => !x.StartsWith('-')); if (i >= 0) { Command = items[i]; items.RemoveAt(i); } }
            for (var i = 0; i < items.Count; i++)
            {
                // Items without a leading "--", such as single-dash switches or stray words, are
                // ignored.
                if (!items[i].StartsWith("--")) continue;
                var key = items[i][2..];
                // An option takes the next item as its value unless that item starts with "--". So
                // ["--min-mb","500","--json"] gives min-mb="500" and json=null. A repeated key
                // keeps its last value.
                var value = i + 1 < items.Count && !items[i + 1].StartsWith("--") ? items[++i] : null;
                _values[key] = value;
            }
        }
        /// <summary>
        /// Presence alone counts, with or without a value.
        /// </summary>
        public bool Flag(string key) => _values.ContainsKey(key);
        public string? Value(string key) => _values.GetValueOrDefault(key);
        /// <summary>
        /// A missing, valueless or unparsable option gives the fallback.
        /// </summary>
        public long Long(string key, long fallback) => long.TryParse(Value(key), out var v) ? v : fallback;
    }

    internal sealed class CliOutput : IDisposable
    {
        private readonly bool _json, _quiet, _verbose; private readonly StreamWriter? _file;
        public CliOutput(Args a) {
            _json=a.Flag("json"); _quiet=a.Flag("quiet"); _verbose=a.Flag("verbose"); var output=a.Value("output");
            // Creates the parent folder and overwrites any existing file. AutoFlush writes each
            // line at once, which matters for a monitor loop that may never return.
            if (output is not null) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!); _file=new StreamWriter(output,false){AutoFlush=true}; }
            // The console is set up unless --quiet is given together with --output, in which case
            // all output goes only to the file.
            if (!_quiet || _file is null) { NativeConsole.AttachConsole(uint.MaxValue); NativeConsole.AllocConsole(); }
        }
        /// <summary>
        /// --quiet silences only the console. The output file, if open, always gets every line.
        /// </summary>
        public void Write(string text) { if (!_quiet) Console.WriteLine(text); _file?.WriteLine(text); }
        /// <summary>
        /// Progress lines appear only with --verbose. Progress&lt;T&gt; posts its handler
        /// asynchronously, so these lines can arrive out of step with the result line.
        /// </summary>
        public IProgress<string> Progress() => new Progress<string>(x => { if (_verbose) Write("PROGRESS " + x); });
        /// <summary>
        /// JSON uses the default serializer settings, so property names appear exactly as written
        /// in the anonymous objects.
        /// </summary>
        public void Result(object data, string compact) => Write(_json ? JsonSerializer.Serialize(data) : compact);
        /// <summary>
        /// A title such as "Trim Status" becomes "TRIM-STATUS" in text mode. The return value is
        /// the exit code, 0 or 1.
        /// </summary>
        public int Operation(OperationResult r) { Result(new { ok=r.Success, title=r.Title, message=r.Message, bytes=r.Bytes, count=r.Count }, $"{(r.Success ? "OK":"FAILED")} {r.Title.ToUpperInvariant().Replace(' ','-')} bytes={r.Bytes} count={r.Count} detail={r.Message}"); return r.Success ? 0 : 1; }
        public void Dispose() => _file?.Dispose();
    }

    public sealed class DiskOsdWindow : Window
    {
        private readonly TextBlock _title = new() { FontSize = 13, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(45,226,230)) };
        private readonly TextBlock _detail = new() { FontSize = 11, Foreground = Brushes.White, Margin = new Thickness(0,4,0,0) };
        public DiskOsdWindow()
        {
            // WPF requires WindowStyle.None when AllowsTransparency is true, and both must be set
            // before the window is shown.
            Width = 430; Height = 76; WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            // The window does not take focus when shown, and its content does not take mouse hits.
            Topmost = true; ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize; IsHitTestVisible = false;
            Content = new Border { Background=new SolidColorBrush(Color.FromArgb(235,8,14,24)), BorderBrush=new SolidColorBrush(Color.FromRgb(45,226,230)), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(14), Padding=new Thickness(18,11,18,11), Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=Color.FromRgb(45,226,230),BlurRadius=18,Opacity=.28,ShadowDepth=0},
                Child=new StackPanel { Children={ _title, _detail } } };
        }
        /// <summary>
        /// A null drive shows a "no ready drive" message. A null physical disk shows N/A for health
        /// and temperature.
        /// </summary>
        public void Update(DriveSnapshot? d, PhysicalDiskSnapshot? p)
        {
            _title.Text = d is null ? "DISKFORGE • NO READY DRIVE" : $"DISKFORGE • {d.DisplayName} • {d.UsedPercent:F0}% USED";
            _detail.Text = d is null ? "Storage telemetry unavailable" : $"{DiskText.Bytes(d.FreeBytes)} free of {DiskText.Bytes(d.TotalBytes)} • Health {p?.HealthStatus ?? "N/A"} • Temp {p?.Temperature ?? "N/A"}";
        }
        public void SetPosition(string position)
        {
            // The window is centred in the work area using its current Width. With a 1920-wide
            // area and width 430, Left is 745. If the position contains "Bottom" in any case, the
            // window sits 24 pixels above the bottom edge; otherwise it sits 24 pixels below the
            // top edge.
            var area=SystemParameters.WorkArea; Left=area.Left+(area.Width-Width)/2; Top=position.Contains("Bottom",StringComparison.OrdinalIgnoreCase)?area.Bottom-Height-24:area.Top+24;
        }
    }
}
