/*
 * Holds disk scan results as records, each adding read-only properties that derive usage figures
 * and display text from its stored fields, with byte counts passed through DiskText.Bytes.
 * CleanupCandidate is the one mutable type: it raises PropertyChanged when its selection changes,
 * so bound views can track the user's choices.
 */
namespace DiskForgeUltimate.Models;

public sealed record DriveSnapshot(
    string Root, string Label, string Format, string Type, long TotalBytes,
    long FreeBytes, bool Ready, string Status)
{
    /// <summary>
    /// Clamped at zero, so a free value above the total, such as 100 total and 120 free, gives 0
    /// rather than -20.
    /// </summary>
    public long UsedBytes => Math.Max(0, TotalBytes - FreeBytes);
    /// <summary>
    /// A zero total returns 0 instead of dividing by zero; 250 used of 1000 gives 25.0.
    /// </summary>
    public double UsedPercent => TotalBytes > 0 ? UsedBytes * 100.0 / TotalBytes : 0;
    public string DisplayName => string.IsNullOrWhiteSpace(Label) ? Root : $"{Root}  {Label}";
    public string Capacity => $"{DiskText.Bytes(TotalBytes)} total • {DiskText.Bytes(FreeBytes)} free";
}

public sealed record PhysicalDiskSnapshot(
    string FriendlyName, string MediaType, string BusType, string HealthStatus, string OperationalStatus,
    long SizeBytes, double? TemperatureC, double? WearPercent)
{
    public string Detail => $"{MediaType} • {BusType} • {DiskText.Bytes(SizeBytes)}";
    /// <summary>
    /// Formatted to whole degrees; a missing reading shows "N/A".
    /// </summary>
    public string Temperature => TemperatureC.HasValue ? $"{TemperatureC:0}°C" : "N/A";
}

public sealed class CleanupCandidate : System.ComponentModel.INotifyPropertyChanged
{
    public required string Category { get; init; }
    public required string Path { get; init; }
    public required string Description { get; init; }
    public long SizeBytes { get; init; }
    public int FileCount { get; init; }
    public string Risk { get; init; } = "SAFE";
    /// <summary>
    /// Starts true, so every candidate counts as selected until cleared; the setter notifies even
    /// when the value is unchanged.
    /// </summary>
    private bool _selected = true;
    public bool Selected { get => _selected; set { _selected = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected))); } }
    public string Size => DiskText.Bytes(SizeBytes);
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
public sealed record LargeFileItem(string Path, long SizeBytes, DateTime Modified)
{
    public string Name => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// GetDirectoryName gives null for a root path, which becomes an empty string here.
    /// </summary>
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    public string Size => DiskText.Bytes(SizeBytes);
}
public sealed record DuplicateFileItem(string Path, long SizeBytes, string Hash)
{
    public string Size => DiskText.Bytes(SizeBytes);
}
public sealed record DuplicateGroup(string Hash, long FileSize, IReadOnlyList<DuplicateFileItem> Files)
{
    /// <summary>
    /// Counts every file but one; three 10-byte copies give 20 bytes, and an empty list gives 0
    /// through the clamp.
    /// </summary>
    public long RecoverableBytes => FileSize * Math.Max(0, Files.Count - 1);
    public string Title => $"{Files.Count} copies • {DiskText.Bytes(FileSize)} each • {DiskText.Bytes(RecoverableBytes)} recoverable";
}

public sealed record OperationResult(bool Success, string Title, string Message, long Bytes, int Count);

public static class DiskText
{
    /// <summary>
    /// Steps by 1024 up to TB with one optional decimal: 0 gives "0 B", 1536 gives "1.5 KB" and
    /// 262,144,000 gives "250 MB".
    /// </summary>
    public static string Bytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes; var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
        return $"{value:0.#} {units[unit]}";
    }
}
