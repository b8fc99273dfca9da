/*
 * One test per command-line job, run through Program.Main as a user's arguments reach it, with the
 * real DiskService on folders that each test makes; then the jobs' error paths.
 */
using DiskForgeUltimate;

namespace DiskForgeUltimate.Tests;

[Collection("Environment")]
public sealed class CliTests : TestFolder
{
    /// <summary>
    /// A SAFE category (user temp, with a nested folder), a second SAFE one (crash dumps) and a
    /// REVIEW one (thumbnails), 600 bytes in SAFE files in all.
    /// </summary>
    private (string Temp, string Dumps, string Thumbs) CleanupFixture()
    {
        var (temp, local) = UseOwnFolders();
        WriteFile(temp, "a.tmp", 100);
        WriteFile(temp, Path.Combine("nested", "deeper", "b.tmp"), 200);
        var dumps = Folder("local", "CrashDumps");
        WriteFile(dumps, "app.dmp", 300);
        var thumbs = Folder("local", "Microsoft", "Windows", "Explorer");
        WriteFile(thumbs, "thumbcache.db", 50);
        return (temp, dumps, thumbs);
    }

    [Fact]
    public void Help_prints_usage()
    {
        var (code, lines) = Cli("help");
        Assert.Equal(0, code);
        Assert.Contains(lines, l => l.Contains("--cli <command>"));
    }

    [Fact]
    public void Status_json_lists_drives()
    {
        var json = CliJson("status");
        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.NotEmpty(json.GetProperty("drives").EnumerateArray());
    }

    [Fact]
    public void Scan_cleanup_measures_categories()
    {
        CleanupFixture();
        var (code, lines) = Cli("scan-cleanup");
        Assert.Equal(0, code);
        Assert.Equal("OK SCAN-CLEANUP categories=3 bytes=650", lines.Single());
    }

    [Fact]
    public void Clean_deletes_safe_files_and_keeps_their_folders()
    {
        var (temp, dumps, thumbs) = CleanupFixture();
        var (code, lines) = Cli("clean", "--yes");
        Assert.Equal(0, code);
        Assert.StartsWith("OK SAFE-CLEAN bytes=600 count=3 ", lines.Single());
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp));
        Assert.True(Directory.Exists(dumps));
        Assert.Empty(Directory.EnumerateFiles(dumps));
        Assert.Single(Directory.EnumerateFiles(thumbs));
    }

    [Fact]
    public void Clean_dry_run_deletes_nothing()
    {
        var (temp, dumps, _) = CleanupFixture();
        var (code, lines) = Cli("clean", "--yes", "--dry-run");
        Assert.Equal(0, code);
        Assert.Equal("OK DRY-RUN bytes=600", lines.Single());
        Assert.Equal(2, Directory.EnumerateFiles(temp, "*", SearchOption.AllDirectories).Count());
        Assert.Single(Directory.EnumerateFiles(dumps));
    }

    [Fact]
    public void Auto_clean_skips_below_the_minimum_and_cleans_above_it()
    {
        var (temp, _, thumbs) = CleanupFixture();
        var skipped = CliJson("auto-clean", "--yes", "--min-mb", "1");
        Assert.False(skipped.GetProperty("cleaned").GetBoolean());
        Assert.Equal(600, skipped.GetProperty("totalBytes").GetInt64());
        Assert.Equal(2, Directory.EnumerateFiles(temp, "*", SearchOption.AllDirectories).Count());

        var (code, lines) = Cli("auto-clean", "--yes", "--min-mb", "0");
        Assert.Equal(0, code);
        Assert.StartsWith("OK SAFE-CLEAN bytes=600 count=3 ", lines.Single());
        Assert.Empty(Directory.EnumerateFiles(temp, "*", SearchOption.AllDirectories));
        Assert.Single(Directory.EnumerateFiles(thumbs));
    }

    [Fact]
    public void Large_files_lists_the_largest_first_within_the_limit()
    {
        var root = Folder("scan");
        foreach (var mb in new[] { 1, 3, 2 }) WriteFile(root, $"f{mb}.bin", mb * 1048576);
        WriteFile(root, "small.bin", 1000);
        var json = CliJson("large-files", "--root", root, "--min-mb", "1", "--limit", "2");
        var names = json.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("Name").GetString()!).ToArray();
        Assert.Equal(["f3.bin", "f2.bin"], names);
    }

    [Fact]
    public void Duplicates_groups_identical_content_only()
    {
        var root = Folder("scan");
        WriteFile(root, "a.bin", 1048576, 7);
        WriteFile(root, Path.Combine("sub", "copy.bin"), 1048576, 7);
        WriteFile(root, "other.bin", 1048576, 8);
        var json = CliJson("duplicates", "--root", root, "--min-mb", "1");
        var group = Assert.Single(json.GetProperty("groups").EnumerateArray());
        var paths = group.GetProperty("Files").EnumerateArray().Select(f => Path.GetFileName(f.GetProperty("Path").GetString()!)).Order().ToArray();
        Assert.Equal(["a.bin", "copy.bin"], paths);
        Assert.Equal(1048576, json.GetProperty("recoverableBytes").GetInt64());
    }

    [Theory]
    [InlineData("OK TRIM-STATUS ", "trim-status")]
    [InlineData("OK VOLUME-INVENTORY ", "volumes")]
    [InlineData("OK BITLOCKER-STATUS ", "bitlocker")]
    [InlineData("OK FILE-SYSTEM-HEALTH ", "filesystem-health", "--drive", "/")]
    [InlineData("OK STORAGE-RELIABILITY ", "smart")]
    [InlineData("OK OPTIMIZE-DRIVE ", "optimize", "--drive", "/")]
    public void Windows_reports_run_through_the_stand_ins(string expected, params string[] args)
    {
        SetEnvironment("PATH", StubsFolder() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var (code, lines) = Cli(args);
        Assert.Equal(0, code);
        Assert.StartsWith(expected, lines[0]);
    }

    [Fact]
    public void Benchmark_reports_speeds_and_removes_its_file()
    {
        var root = Folder("bench");
        var (code, lines) = Cli("benchmark", "--drive", root, "--mb", "2");
        Assert.Equal(0, code);
        Assert.Matches(@"^OK DRIVE-BENCHMARK bytes=0 count=0 detail=Temporary 2 MB test: \d+ MB/s write • \d+ MB/s read", lines.Single());
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }

    [Fact]
    public void Monitor_once_samples_one_drive()
    {
        var (code, lines) = Cli("monitor", "--once", "--threshold", "0");
        Assert.Equal(0, code);
        Assert.Matches(@" DRIVE .+ used=[\d.]+% free=\d+ alert=true$", lines.Single());
    }

    [Fact]
    public void Usage_errors_exit_2_and_delete_nothing()
    {
        var (temp, dumps, _) = CleanupFixture();
        Assert.Equal(2, Cli("defragment-everything").Code);
        Assert.Equal(2, Cli("clean").Code);
        Assert.Equal(2, Cli("clean", "--dry-run").Code);
        Assert.Equal(2, Cli("auto-clean").Code);
        var (code, lines) = Cli("monitor", "--auto-clean", "--once", "--threshold", "0", "--trigger-seconds", "0");
        Assert.Equal(2, code);
        Assert.Equal("ERROR monitor --auto-clean requires --yes.", lines.Single());
        Assert.Equal(2, Directory.EnumerateFiles(temp, "*", SearchOption.AllDirectories).Count());
        Assert.Single(Directory.EnumerateFiles(dumps));
    }
}
