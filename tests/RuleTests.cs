/*
 * The rules the command-line jobs rest on: argument parsing, output routing, DiskService's clean,
 * large-file and duplicate searches, the settings file, byte text and the models' clamps.
 */
using DiskForgeUltimate;
using DiskForgeUltimate.Models;
using DiskForgeUltimate.Services;

namespace DiskForgeUltimate.Tests;

public sealed class ArgsTests
{
    [Fact]
    public void Options_take_values_unless_a_flag_follows()
    {
        var args = new Args(["large-files", "--min-mb", "500", "--json", "--root", "a", "--cli", "--root", "b", "--limit", "many"]);
        Assert.Equal("large-files", args.Command);
        Assert.Equal(500, args.Long("min-mb", 0));
        Assert.True(args.Flag("json"));
        Assert.Null(args.Value("json"));
        Assert.False(args.Flag("cli"));
        Assert.Equal("b", args.Value("root"));
        Assert.Equal(100, args.Long("limit", 100));
        Assert.Equal("help", new Args(["status", "-h"]).Command);
    }
}

[Collection("Environment")]
public sealed class RuleTests : TestFolder
{
    private static CleanupCandidate Candidate(string path, bool selected) =>
        new() { Category = "c", Path = path, Description = "d", Selected = selected };

    [Fact]
    public void Quiet_with_output_writes_only_the_file_and_verbose_adds_progress()
    {
        var (temp, _) = UseOwnFolders();
        WriteFile(temp, "x.tmp", 10);
        var console = new StringWriter();
        var original = Console.Out;
        Console.SetOut(console);
        try
        {
            var (code, lines) = Cli("scan-cleanup", "--verbose");
            Assert.Equal(0, code);
            Assert.Contains(lines, l => l.StartsWith("PROGRESS Scanning User temporary files"));
            Assert.Equal("OK SCAN-CLEANUP categories=1 bytes=10", lines.Last());
        }
        finally { Console.SetOut(original); }
        Assert.Equal("", console.ToString());
        Assert.DoesNotContain(Cli("scan-cleanup").Lines, l => l.StartsWith("PROGRESS"));
        Assert.Equal(10, CliJson("scan-cleanup").GetProperty("totalBytes").GetInt64());
    }

    [Fact]
    public async Task Clean_skips_unselected_prunes_empty_folders_and_keeps_the_root()
    {
        var chosen = Folder("chosen"); var skipped = Folder("skipped");
        WriteFile(chosen, Path.Combine("a", "b", "f.tmp"), 5);
        Folder("chosen", "empty");
        WriteFile(skipped, "g.tmp", 7);
        var result = await new DiskService().CleanAsync([Candidate(chosen, true), Candidate(skipped, false)]);
        Assert.Equal((true, 5L, 1), (result.Success, result.Bytes, result.Count));
        Assert.True(Directory.Exists(chosen));
        Assert.Empty(Directory.EnumerateFileSystemEntries(chosen));
        Assert.Single(Directory.EnumerateFiles(skipped));

        var nothing = await new DiskService().CleanAsync([Candidate(chosen, true)]);
        Assert.True(nothing.Success);
        Assert.Equal(0, nothing.Count);
    }

    [Fact]
    public async Task Large_files_keep_the_largest_across_the_trim()
    {
        var root = Folder("large");
        for (var i = 1; i <= 9; i++) WriteFile(root, $"f{i}.bin", i * 100);
        var top = await new DiskService().FindLargeFilesAsync(root, 0, 2);
        Assert.Equal([900L, 800L], top.Select(f => f.SizeBytes));
    }

    [Fact]
    public async Task Duplicates_stop_at_max_files()
    {
        var root = Folder("dupes");
        for (var i = 0; i < 4; i++) WriteFile(root, $"d{i}.bin", 64);
        var groups = await new DiskService().FindDuplicatesAsync(root, 0, 2);
        Assert.Equal(2, Assert.Single(groups).Files.Count);
    }

    [Fact]
    public void Settings_round_trip_and_an_unreadable_file_loads_defaults()
    {
        var (_, local) = UseOwnFolders();
        var prefs = SettingsStore.Load();
        Assert.Equal((90, 30, 30, 100, "PixelRobot"), (prefs.AutoCleanThresholdPercent, prefs.AutoCleanSustainSeconds, prefs.AutoCleanCooldownMinutes, prefs.AutoCleanMinimumMb, prefs.ResourcePetCharacter));
        prefs.AutoCleanEnabled = true; prefs.PetOpacity = 0.5; prefs.DefaultScanRoot = "/data";
        SettingsStore.Save(prefs);
        var loaded = SettingsStore.Load();
        Assert.Equal((true, 0.5, "/data"), (loaded.AutoCleanEnabled, loaded.PetOpacity, loaded.DefaultScanRoot));

        File.WriteAllText(Directory.EnumerateFiles(local, "*.json", SearchOption.AllDirectories).Single(), "{ not json");
        Assert.False(SettingsStore.Load().AutoCleanEnabled);
    }

    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(262144000, "250 MB")]
    [InlineData(3221225472, "3 GB")]
    [InlineData(5497558138880, "5 TB")]
    public void Bytes_step_by_1024(long bytes, string text) => Assert.Equal(text, DiskText.Bytes(bytes));

    [Fact]
    public void Models_clamp_their_figures()
    {
        var over = new DriveSnapshot("/", "", "ext4", "Fixed", 100, 120, true, "ONLINE");
        Assert.Equal(0, over.UsedBytes);
        Assert.Equal(25.0, (over with { FreeBytes = 75 }).UsedPercent);
        Assert.Equal(0, (over with { TotalBytes = 0 }).UsedPercent);
        Assert.Equal(20, new DuplicateGroup("h", 10, [new("a", 10, "h"), new("b", 10, "h"), new("c", 10, "h")]).RecoverableBytes);
        Assert.Equal(0, new DuplicateGroup("h", 10, []).RecoverableBytes);
    }
}
