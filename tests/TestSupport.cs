/*
 * Shared test plumbing: a work folder per test, the command-line mode run through Program.Main with
 * --quiet --output so that only a file is written, and an environment that points the temporary
 * and local application data folders (and, where asked, PATH) at the test's own folders.
 */
using System.Text.Json;
using DiskForgeUltimate;

namespace DiskForgeUltimate.Tests;

[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection { }

public abstract class TestFolder : IDisposable
{
    private readonly Dictionary<string, string?> _saved = new();
    protected readonly string Root = Path.Combine(AppContext.BaseDirectory, "work", Guid.NewGuid().ToString("N"));
    protected TestFolder() => Directory.CreateDirectory(Root);

    protected string Folder(params string[] parts) => Directory.CreateDirectory(Path.Combine([Root, .. parts])).FullName;

    protected string WriteFile(string folder, string name, int size, byte fill = 1)
    {
        var path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Enumerable.Repeat(fill, size).ToArray());
        return path;
    }

    protected void SetEnvironment(string name, string value)
    {
        if (!_saved.ContainsKey(name)) _saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>
    /// TMPDIR and XDG_DATA_HOME point at this test's folders, so no scan or clean reaches the
    /// machine's own temporary files. Returns (temp, local application data).
    /// </summary>
    protected (string Temp, string Local) UseOwnFolders()
    {
        var temp = Folder("tmp"); var local = Folder("local");
        SetEnvironment("TMPDIR", temp + Path.DirectorySeparatorChar);
        SetEnvironment("XDG_DATA_HOME", local);
        return (temp, local);
    }

    protected static string StubsFolder()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "powershell.exe"))) return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/ not found above the test output folder.");
    }

    protected (int Code, string[] Lines) Cli(params string[] args)
    {
        var output = Path.Combine(Root, $"out-{Guid.NewGuid():N}.txt");
        var code = Program.Main(["--cli", .. args, "--quiet", "--output", output]);
        return (code, File.ReadAllLines(output));
    }

    protected JsonElement CliJson(params string[] args)
    {
        var (code, lines) = Cli([.. args, "--json"]);
        Assert.Equal(0, code);
        return JsonDocument.Parse(lines.Single()).RootElement;
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        try { Directory.Delete(Root, true); } catch { }
    }
}
