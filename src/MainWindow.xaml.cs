/*
 * Main dashboard window that ties the disk service, saved preferences, tray icon, on-screen
 * display and desktop pet into one screen. A two-second timer refreshes drive snapshots and then
 * evaluates automatic cleaning. Full refreshes also reload physical-disk telemetry and the
 * scan-root presets. Every long action (scans, cleaning, TRIM, optimisation, benchmark) goes
 * through RunBusy, which allows one operation at a time, gives it a cancellation token, logs
 * failures and ends with a full refresh. Setting handlers ignore events while `_initializing` is
 * set, so loading controls from preferences never writes them back; closing the window hides it to
 * the tray unless an exit was requested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DiskForgeUltimate.Models;
using DiskForgeUltimate.Services;
using WinFormsDialogs = System.Windows.Forms;

namespace DiskForgeUltimate;

public partial class MainWindow : Window
{
    private readonly DiskService _service = new();
    /// <summary>
    /// Loaded once, when the window is built; every settings handler changes this instance and
    /// saves it immediately.
    /// </summary>
    private readonly DiskForgePreferences _prefs = SettingsStore.Load();
    private readonly TrayIconService _tray;
    /// <summary>
    /// Backing list for the Activity panel, newest entry first; Log caps it at 100 lines.
    /// </summary>
    private readonly ObservableCollection<string> _activity = new();
    /// <summary>
    /// Categories from the last cleanup scan, bound to the grid; Clean_Click deletes only the
    /// entries whose Selected flag is set.
    /// </summary>
    private readonly ObservableCollection<CleanupCandidate> _cleanup = new();
    private readonly DiskOsdWindow _osd = new();
    private readonly DiskPetWindow _pet = new();
    /// <summary>
    /// Drives live polling; each tick runs a light refresh and then the automation check.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Latest drive snapshots, replaced as a whole on every refresh rather than updated in place.
    /// </summary>
    private IReadOnlyList<DriveSnapshot> _drives = Array.Empty<DriveSnapshot>();
    private IReadOnlyList<PhysicalDiskSnapshot> _physical = Array.Empty<PhysicalDiskSnapshot>();
    /// <summary>
    /// Set only while RunBusy is running an action; Cancel_Click and Cleanup cancel through it and
    /// do nothing when it is null.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// `_busy` blocks overlapping operations and refreshes, `_initializing` mutes setting handlers
    /// until Loaded, `_allowExit` lets Closing really close, and `_updatingRootPreset` mutes
    /// RootPresetChanged while the preset list is rebuilt in code.
    /// </summary>
    private bool _busy, _initializing = true, _allowExit, _updatingRootPreset;
    /// <summary>
    /// MinValue means no clean has run yet, so the first cooldown check always passes.
    /// </summary>
    private DateTime _lastAutoClean = DateTime.MinValue;
    /// <summary>
    /// Time the automation drive first reached the threshold in the current streak; null when there
    /// is no streak, and it is reset whenever usage drops or settings change.
    /// </summary>
    private DateTime? _pressureStarted;

    public MainWindow()
    {
        InitializeComponent();
        ActivityList.ItemsSource = _activity;
        CleanupGrid.ItemsSource = _cleanup;
        // Badge colour follows elevation: green when running as administrator, amber otherwise.
        AdminStatus.Text = ElevationManager.IsAdministrator ? "ADMINISTRATOR" : "STANDARD USER";
        AdminStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ElevationManager.IsAdministrator ? "#66F2B5" : "#FFB454"));
        // Shown as on only when the saved preference and the actual startup registration agree.
        StartupCheck.IsChecked = _prefs.StartWithWindows && StartupManager.IsEnabled;
        AdminCheck.IsChecked = _prefs.AlwaysStartAsAdministrator;
        ThresholdSlider.Value = _prefs.LowSpaceThresholdPercent;
        ThresholdText.Text = $"{_prefs.LowSpaceThresholdPercent}% used";
        AutoCleanCheck.IsChecked = _prefs.AutoCleanEnabled;
        AutoThresholdSlider.Value = _prefs.AutoCleanThresholdPercent;
        AutoSustainSlider.Value = _prefs.AutoCleanSustainSeconds;
        AutoCooldownSlider.Value = _prefs.AutoCleanCooldownMinutes;
        AutoMinimumSlider.Value = _prefs.AutoCleanMinimumMb;
        UpdateAutomationLabels();
        ScanRootText.Text = _prefs.DefaultScanRoot;
        PetCheck.IsChecked = _prefs.ResourcePetEnabled;
        PetSizeSlider.Value = _prefs.PetSize;
        PetOpacitySlider.Value = _prefs.PetOpacity;
        SelectComboTag(PetCharacterCombo, _prefs.ResourcePetCharacter);
        SelectComboText(PetPositionCombo, _prefs.PetPosition);
        _pet.SetCharacter(_prefs.ResourcePetCharacter);
        _pet.SetScale(_prefs.PetSize);
        _pet.Opacity = _prefs.PetOpacity;

        // The tray calls back from its own event context, so each action is posted to the
        // dispatcher and runs on the UI thread; the click handlers get this window as the sender.
        _tray = new TrayIconService(
            ShowFromTray,
            () => Dispatcher.BeginInvoke(QuickScan_Click, this, new RoutedEventArgs()),
            () => Dispatcher.BeginInvoke(Clean_Click, this, new RoutedEventArgs()),
            () => Dispatcher.BeginInvoke(AutoCleanNow_Click, this, new RoutedEventArgs()),
            TogglePetFromTray,
            () => _pet.IsVisible,
            ExitApplication);
        // Refresh comes first so the automation check reads the drive list from this tick.
        _timer.Tick += async (_, _) => { await RefreshAsync(false); await EvaluateAutomationAsync(); };
        // `_initializing` is cleared before the first refresh so the drive selection it sets
        // updates the gauges; polling starts only after that full refresh, and the pet appears
        // only if it was enabled last time.
        Loaded += async (_, _) => { _initializing = false; await RefreshAsync(true); _timer.Start(); if (_prefs.ResourcePetEnabled) ShowPet(); };
        Closing += OnClosing;
        Navigate(0);
        Log("DiskForge started — no files are deleted during discovery scans.");
    }

    /// <summary>
    /// Falls back to the first ready drive when the combo has no selection yet.
    /// </summary>
    private DriveSnapshot? SelectedDrive => DriveCombo.SelectedItem as DriveSnapshot ?? _drives.FirstOrDefault(d => d.Ready);
    /// <summary>
    /// Physical disks are matched to the volume by the closest size, not by identity. Example: a
    /// 500 GB volume with disks of 512 GB and 2 TB picks the 512 GB disk, whose difference is about
    /// 12 GB against about 1.5 TB.
    /// </summary>
    private PhysicalDiskSnapshot? PrimaryPhysical => SelectedDrive is { } d && _physical.Count > 0
        ? _physical.OrderBy(p => Math.Abs(p.SizeBytes - d.TotalBytes)).FirstOrDefault()
        : _physical.FirstOrDefault();
    /// <summary>
    /// Automatic cleaning watches the volume that holds the Windows system directory; if that
    /// volume is not ready, it watches the fullest ready volume.
    /// </summary>
    private DriveSnapshot? AutomationDrive => _drives.FirstOrDefault(d => d.Ready && string.Equals(d.Root, Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase))
        ?? _drives.Where(d => d.Ready).OrderByDescending(d => d.UsedPercent).FirstOrDefault();

    /// <summary>
    /// Refreshes drive data; `full` also reloads physical disks and scan-root presets, while timer
    /// ticks pass false and keep the last physical list.
    /// </summary>
    private async Task RefreshAsync(bool full)
    {
        // Skipped while an operation runs; RunBusy performs a full refresh once it finishes.
        if (_busy) return;
        _drives = await Task.Run(_service.CaptureDrives);
        DriveCards.ItemsSource = _drives;
        if (full || RootPresetCombo.ItemsSource is null) UpdateRootPresets();
        // The old selection is read by root before ItemsSource is replaced, because the new
        // snapshots are different objects and the old item would never match.
        var selected = (DriveCombo.SelectedItem as DriveSnapshot)?.Root;
        DriveCombo.ItemsSource = _drives.Where(d => d.Ready).ToList();
        // Keeps the same root selected when it is still ready, otherwise the first ready drive.
        DriveCombo.SelectedItem = _drives.FirstOrDefault(d => d.Root == selected && d.Ready) ?? _drives.FirstOrDefault(d => d.Ready);
        if (full)
        {
            _physical = await _service.CapturePhysicalDisksAsync();
            PhysicalDiskGrid.ItemsSource = _physical;
        }
        UpdateSelected();
        ClockText.Text = DateTime.Now.ToString("HH:mm:ss");
    }

    /// <summary>
    /// Writes the selected drive and its size-matched physical disk into the gauges, the summaries,
    /// the tray, the OSD and the pet, and sets the low-space status.
    /// </summary>
    private void UpdateSelected()
    {
        var d = SelectedDrive;
        if (d is null)
        {
            // With no ready drive, all four gauges show N/A and the rest of the method is skipped,
            // so the tray and overlays keep their last values.
            foreach (var g in new[] { UsedGauge, FreeGauge, HealthGauge, TemperatureGauge }) { g.Value = 0; g.ValueText = "N/A"; g.Detail = "No ready drive"; }
            SummaryText.Text = "No ready storage volume detected.";
            HealthSummaryText.Text = "Physical telemetry unavailable.";
            return;
        }
        UsedGauge.ValueText = ""; UsedGauge.Value = d.UsedPercent; UsedGauge.Detail = DiskText.Bytes(d.UsedBytes) + " used"; UsedGauge.Label = d.Root + " USED";
        // Usage colour: red at 95% or more, amber at 85% or more, otherwise cyan.
        UsedGauge.Accent = new SolidColorBrush((Color)ColorConverter.ConvertFromString(d.UsedPercent >= 95 ? "#FF557A" : d.UsedPercent >= 85 ? "#FFB454" : "#2DE2E6"));
        FreeGauge.ValueText = ""; FreeGauge.Value = Math.Max(0, 100 - d.UsedPercent); FreeGauge.Detail = DiskText.Bytes(d.FreeBytes) + " available"; FreeGauge.Label = d.Root + " FREE";
        SummaryText.Text = $"{d.DisplayName} • {d.UsedPercent:F1}% used • {DiskText.Bytes(d.FreeBytes)} available";
        var p = PrimaryPhysical;
        if (p is null) { HealthGauge.Value = 0; HealthGauge.ValueText = "N/A"; HealthGauge.Detail = "Run as Administrator for sensors"; TemperatureGauge.Value = 0; TemperatureGauge.ValueText = "N/A"; TemperatureGauge.Detail = "Sensor unavailable"; HealthSummaryText.Text = "Physical health telemetry unavailable. Logical capacity remains accurate."; }
        else
        {
            // Maps the health text to a score: exactly "Healthy" scores 100 (so "Unhealthy" does
            // not), text containing "Warning" scores 60 and anything else 25. This gives GOOD, WARN
            // or CHECK, since the labels break at 90 and 50.
            var health = p.HealthStatus.Equals("Healthy", StringComparison.OrdinalIgnoreCase) ? 100 : p.HealthStatus.Contains("Warning", StringComparison.OrdinalIgnoreCase) ? 60 : 25;
            HealthGauge.Value = health; HealthGauge.ValueText = health >= 90 ? "GOOD" : health >= 50 ? "WARN" : "CHECK"; HealthGauge.Detail = p.FriendlyName;
            HealthGauge.Accent = new SolidColorBrush((Color)ColorConverter.ConvertFromString(health >= 90 ? "#66F2B5" : health >= 50 ? "#FFB454" : "#FF557A"));
            // The gauge value is clamped to 0–100 while the text shows the real reading; colour
            // turns amber at 55°C and red at 70°C.
            if (p.TemperatureC is double temp) { TemperatureGauge.Value = Math.Clamp(temp, 0, 100); TemperatureGauge.ValueText = $"{temp:0}°C"; TemperatureGauge.Detail = p.MediaType + " • " + p.BusType; TemperatureGauge.Accent = new SolidColorBrush((Color)ColorConverter.ConvertFromString(temp >= 70 ? "#FF557A" : temp >= 55 ? "#FFB454" : "#2DE2E6")); }
            else { TemperatureGauge.Value = 0; TemperatureGauge.ValueText = "N/A"; TemperatureGauge.Detail = "Sensor unavailable"; }
            HealthSummaryText.Text = $"{p.FriendlyName} • {p.HealthStatus} • {p.OperationalStatus} • {p.Temperature}";
        }
        AutoCleanStateDashboard.Text = _prefs.AutoCleanEnabled
            ? $"AUTO CLEAN ARMED • triggers at {_prefs.AutoCleanThresholdPercent}% after {_prefs.AutoCleanSustainSeconds}s • {_prefs.AutoCleanCooldownMinutes}m cooldown"
            : "AUTO CLEAN DISABLED • configure it in Settings";
        _tray.Update(d);
        // The overlays are only updated while visible; ShowPet and OsdChanged push fresh data when
        // they are shown.
        if (_osd.IsVisible) _osd.Update(d, p);
        if (_pet.IsVisible) _pet.Update(d, p);
        // Compared with the user's low-space threshold, not with the auto-clean trigger.
        StatusText.Text = d.UsedPercent >= _prefs.LowSpaceThresholdPercent ? "LOW SPACE WARNING" : "SYSTEM ONLINE";
        StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(d.UsedPercent >= _prefs.LowSpaceThresholdPercent ? "#FFB454" : "#66F2B5"));
    }

    /// <summary>
    /// Adds a timestamped line at the top and trims the oldest entries past 100.
    /// </summary>
    private void Log(string text)
    {
        _activity.Insert(0, $"{DateTime.Now:HH:mm:ss}  {text}");
        while (_activity.Count > 100) _activity.RemoveAt(_activity.Count - 1);
    }

    /// <summary>
    /// Progress&lt;T&gt; captures the current synchronization context when it is created, so
    /// building it on the UI thread lets service code report from background threads and still
    /// update the text safely.
    /// </summary>
    private IProgress<string> Progress() => new Progress<string>(s => { ProgressText.Text = s; Log(s); });

    /// <summary>
    /// Runs one long operation at a time: a second request while busy returns silently without a
    /// message. Cancellation is reported as "Cancelled" and any other exception is logged instead
    /// of rethrown. In every case the busy flag is cleared before the closing full refresh, which
    /// would otherwise skip itself.
    /// </summary>
    private async Task RunBusy(Func<CancellationToken, Task> action)
    {
        if (_busy) return;
        _busy = true;
        _operation = new CancellationTokenSource();
        StatusText.Text = "WORKING";
        try { await action(_operation.Token); }
        catch (OperationCanceledException) { Log("Operation cancelled."); ProgressText.Text = "Cancelled"; }
        catch (Exception ex) { Log("Operation failed: " + ex.Message); ProgressText.Text = "Failed — see Activity"; }
        finally { _busy = false; _operation.Dispose(); _operation = null; StatusText.Text = "SYSTEM ONLINE"; await RefreshAsync(true); }
    }

    private async void QuickScan_Click(object sender, RoutedEventArgs e)
    {
        // Switches to the cleanup page first so the results fill a visible grid.
        Navigate(1);
        await RunBusy(async token =>
        {
            // Clears the grid before scanning, so a failed or cancelled scan leaves it empty
            // rather than stale.
            _cleanup.Clear();
            var results = await _service.ScanCleanupAsync(Progress(), token);
            foreach (var r in results) _cleanup.Add(r);
            var total = results.Sum(x => x.SizeBytes);
            CleanupSummary.Text = $"{results.Count} categories • {results.Sum(x => x.FileCount):N0} files • {DiskText.Bytes(total)} discovered. Review selections before cleaning.";
            ProgressText.Text = "Scan complete • " + DiskText.Bytes(total); Log($"Cleanup scan found {DiskText.Bytes(total)} across {results.Count} categories.");
        });
    }

    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        // Snapshot of the checked categories, taken before confirmation so the dialog and the
        // deletion use the same list.
        var selected = _cleanup.Where(x => x.Selected).ToList();
        // Nothing is checked: it logs a hint and opens the cleanup page instead of deleting.
        if (selected.Count == 0) { Log("Safe Clean: select scanned categories first."); Navigate(1); return; }
        if (MessageBox.Show($"Delete {selected.Sum(x => x.FileCount):N0} files totaling {DiskText.Bytes(selected.Sum(x => x.SizeBytes))}? Locked files will be skipped.", "Confirm Safe Clean", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await RunBusy(async token =>
        {
            var result = await _service.CleanAsync(selected, Progress(), token);
            Log(result.Title + ": " + result.Message);
            ProgressText.Text = result.Message;
            _cleanup.Clear();
        });
    }

    private async void AutoCleanNow_Click(object sender, RoutedEventArgs e)
    {
        // A manual run also starts the automatic cooldown and clears any pressure streak, so the
        // timer does not fire a second clean right after it. While another operation runs,
        // RunBusy would skip the clean, so the click is ignored before the cooldown starts.
        if (_busy) return;
        _lastAutoClean = DateTime.UtcNow;
        _pressureStarted = null;
        await RunAutoSafeCleanAsync(false);
    }

    /// <summary>
    /// Called after each timer refresh. The order of checks is: disabled, no drive, cooldown, below
    /// threshold, then sustained pressure. Example with threshold 90%, sustain 30 s and the system
    /// volume at 92%: the first tick starts the streak and shows 30 s. Ticks about two seconds
    /// apart count it down, and a tick once 30 s have passed runs the clean. Any tick under 90%
    /// resets the streak.
    /// </summary>
    private async Task EvaluateAutomationAsync()
    {
        if (_busy) return;
        if (!_prefs.AutoCleanEnabled) { _pressureStarted = null; UpdateAutomationState("Automatic cleaning is disabled."); return; }
        var d = AutomationDrive;
        if (d is null) return;
        if (DateTime.UtcNow - _lastAutoClean < TimeSpan.FromMinutes(_prefs.AutoCleanCooldownMinutes))
        {
            var remaining = TimeSpan.FromMinutes(_prefs.AutoCleanCooldownMinutes) - (DateTime.UtcNow - _lastAutoClean);
            // Rounds up to whole minutes with at least 1 shown: 49.2 minutes left reads as "50
            // minute(s)".
            UpdateAutomationState($"Cooldown active • {Math.Max(1, Math.Ceiling(remaining.TotalMinutes)):0} minute(s) remaining.");
            return;
        }
        if (d.UsedPercent < _prefs.AutoCleanThresholdPercent)
        {
            _pressureStarted = null;
            UpdateAutomationState($"Armed • {d.Root} is {d.UsedPercent:F1}% used; trigger is {_prefs.AutoCleanThresholdPercent}%.");
            return;
        }
        _pressureStarted ??= DateTime.UtcNow;
        var elapsed = (DateTime.UtcNow - _pressureStarted.Value).TotalSeconds;
        var remainingPressure = Math.Max(0, _prefs.AutoCleanSustainSeconds - elapsed);
        if (remainingPressure > 0) { UpdateAutomationState($"Pressure detected • SAFE clean in {Math.Ceiling(remainingPressure):0}s if usage remains high."); return; }
        // The cooldown starts before the clean runs, so a failed or cancelled clean still waits a
        // full cooldown before another try.
        _lastAutoClean = DateTime.UtcNow;
        _pressureStarted = null;
        UpdateAutomationState("Threshold sustained • automatic SAFE clean running…");
        await RunAutoSafeCleanAsync(true);
    }

    /// <summary>
    /// Rescans and deletes only SAFE categories. `automatic` picks the minimum size to proceed and
    /// the log wording.
    /// </summary>
    private async Task RunAutoSafeCleanAsync(bool automatic)
    {
        await RunBusy(async token =>
        {
            Log(automatic ? "Automatic disk-pressure trigger started a SAFE-only cleanup scan." : "Auto Safe Clean Now started by user.");
            var results = await _service.ScanCleanupAsync(Progress(), token);
            _cleanup.Clear();
            // Grid checkboxes are set to show which categories qualify; the deletion itself uses
            // the `safe` list below, not these flags.
            foreach (var c in results) { c.Selected = c.Risk == "SAFE"; _cleanup.Add(c); }
            var safe = results.Where(x => x.Risk == "SAFE" && x.SizeBytes > 0).ToList();
            var total = safe.Sum(x => x.SizeBytes);
            // Automatic runs need the configured minimum, for example 500 MB = 524,288,000 bytes;
            // manual runs need only 1 byte, so any nonzero SAFE total proceeds.
            var minimum = automatic ? _prefs.AutoCleanMinimumMb * 1_048_576L : 1L;
            if (total < minimum)
            {
                var message = automatic ? $"Only {DiskText.Bytes(total)} is safely recoverable; minimum is {_prefs.AutoCleanMinimumMb} MB." : "No SAFE cleanup files are currently available.";
                CleanupSummary.Text = message; ProgressText.Text = "No cleanup needed"; Log("Auto Safe Clean: " + message);
                UpdateAutomationState(message); return;
            }
            var result = await _service.CleanAsync(safe, Progress(), token);
            CleanupSummary.Text = result.Message; ProgressText.Text = result.Message;
            Log($"{(automatic ? "Automatic" : "Manual")} {result.Title}: {result.Message}");
            UpdateAutomationState("Last SAFE clean • " + result.Message);
            _cleanup.Clear();
        });
    }

    private void UpdateAutomationState(string text)
    {
        // Both labels are checked for null so this can be called whether or not those elements are
        // present.
        if (AutoCleanStateText is not null) AutoCleanStateText.Text = text;
        if (AutoCleanStateDashboard is not null) AutoCleanStateDashboard.Text = text;
    }

    /// <summary>
    /// Rebuilds the preset combo from the ready drives and selects the drive holding the current
    /// scan root. The flag stops the handler from overwriting a deeper folder in ScanRootText with
    /// just the drive root.
    /// </summary>
    private void UpdateRootPresets()
    {
        var current = ScanRootText.Text;
        _updatingRootPreset = true;
        var roots = _drives.Where(d => d.Ready).ToList();
        RootPresetCombo.ItemsSource = roots;
        var currentRoot = Path.GetPathRoot(current);
        RootPresetCombo.SelectedItem = roots.FirstOrDefault(d => string.Equals(d.Root, currentRoot, StringComparison.OrdinalIgnoreCase));
        _updatingRootPreset = false;
    }

    /// <summary>
    /// A user picking a preset replaces the scan root with that drive's root; nothing is saved
    /// until a scan or a browse.
    /// </summary>
    private void RootPresetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingRootPreset || RootPresetCombo.SelectedItem is not DriveSnapshot d) return;
        ScanRootText.Text = d.Root;
        AnalyzerStatus.Text = $"Selected {d.DisplayName} • {d.Format} • {DiskText.Bytes(d.FreeBytes)} free";
    }

    private void BrowseRoot_Click(object sender, RoutedEventArgs e)
    {
        // Starts the picker in the typed folder if it exists, otherwise in the selected drive root
        // or the system volume root.
        var current = Directory.Exists(ScanRootText.Text.Trim()) ? ScanRootText.Text.Trim() : (SelectedDrive?.Root ?? Path.GetPathRoot(Environment.SystemDirectory)!);
        using var picker = new WinFormsDialogs.FolderBrowserDialog
        {
            Description = "Choose the folder DiskForge should analyze",
            UseDescriptionForTitle = true,
            InitialDirectory = current,
            ShowNewFolderButton = false
        };
        if (picker.ShowDialog() != WinFormsDialogs.DialogResult.OK) return;
        ScanRootText.Text = picker.SelectedPath;
        // A picked folder is saved at once as the default scan root, then the presets are
        // re-synced to its drive.
        _prefs.DefaultScanRoot = picker.SelectedPath;
        SettingsStore.Save(_prefs);
        UpdateRootPresets();
        AnalyzerStatus.Text = "Ready to scan " + picker.SelectedPath;
    }

    private void SelectSafe_Click(object sender, RoutedEventArgs e)
    {
        foreach (var c in _cleanup) c.Selected = c.Risk == "SAFE";
        // Refreshes the grid so its rows show the new Selected values.
        CleanupGrid.Items.Refresh();
        Log("Selected only categories classified SAFE.");
    }

    /// <summary>
    /// Uses the typed path only if the folder exists; otherwise it falls back to the selected drive
    /// root, then to C:\.
    /// </summary>
    private string ScanRoot()
    {
        var r = ScanRootText.Text.Trim();
        return Directory.Exists(r) ? r : (SelectedDrive?.Root ?? @"C:\");
    }

    /// <summary>
    /// Minimum file size in bytes from the MB box: values below 1 become 1 MB (1,048,576 bytes),
    /// and text that does not parse as a number gives 250 MB (262,144,000 bytes).
    /// </summary>
    private long MinimumBytes() => long.TryParse(MinimumMbText.Text, out var mb) ? Math.Max(1, mb) * 1024L * 1024L : 250L * 1024 * 1024;

    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        Navigate(2);
        var root = ScanRoot();
        // The resolved root, which may be a fallback, is saved as the default before the scan
        // starts.
        _prefs.DefaultScanRoot = root;
        SettingsStore.Save(_prefs);
        await RunBusy(async token =>
        {
            var results = await _service.FindLargeFilesAsync(root, MinimumBytes(), 500, Progress(), token);
            LargeFilesGrid.ItemsSource = results;
            AnalyzerStatus.Text = $"{results.Count} files at least {DiskText.Bytes(MinimumBytes())} • {DiskText.Bytes(results.Sum(x => x.SizeBytes))} listed";
            ProgressText.Text = "Large-file scan complete"; Log($"Large-file scan completed for {root}: {results.Count} results.");
        });
    }

    private async void Duplicates_Click(object sender, RoutedEventArgs e)
    {
        var root = ScanRoot();
        await RunBusy(async token =>
        {
            // The size floor for duplicate candidates is at least 1 MB, even if the box asks for
            // less.
            var results = await _service.FindDuplicatesAsync(root, Math.Max(1024L * 1024, MinimumBytes()), 100_000, Progress(), token);
            DuplicateList.ItemsSource = results;
            AnalyzerStatus.Text = $"{results.Count} duplicate groups • {DiskText.Bytes(results.Sum(x => x.RecoverableBytes))} potential recovery. DiskForge never auto-selects duplicate deletions.";
            ProgressText.Text = "Duplicate hashing complete"; Log($"Duplicate scan completed: {results.Count} verified content-hash groups.");
        });
    }

    /// <summary>
    /// Does nothing when no operation is running.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _operation?.Cancel();

    private async void TrimStatus_Click(object sender, RoutedEventArgs e)
    {
        Navigate(3);
        // The cancellation token is not passed to the TRIM, optimise or benchmark calls, so Cancel
        // does not reach them.
        await RunBusy(async _ =>
        {
            var r = await _service.TrimStatusAsync(); DriveToolStatus.Text = r.Message; Log(r.Title + ": " + r.Message);
        });
    }

    private async void Optimize_Click(object sender, RoutedEventArgs e)
    {
        // The drive is captured before the busy wrapper, so the operation keeps its target even if
        // the selection changes while it runs.
        var d = SelectedDrive;
        if (d is null) return;
        Navigate(3);
        await RunBusy(async _ =>
        {
            var r = await _service.OptimizeAsync(d.Root, false); DriveToolStatus.Text = r.Message; Log(r.Title + ": " + r.Message);
        });
    }

    private async void Benchmark_Click(object sender, RoutedEventArgs e)
    {
        var d = SelectedDrive;
        if (d is null) return;
        await RunBusy(async _ =>
        {
            var r = await _service.BenchmarkAsync(d.Root, 64); DriveToolStatus.Text = r.Message; Log(r.Title + ": " + r.Message);
        });
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync(true);
    /// <summary>
    /// Muted during start-up, when the constructor and the first refresh set the selection.
    /// </summary>
    private void DriveSelectionChanged(object sender, SelectionChangedEventArgs e) { if (!_initializing) UpdateSelected(); }

    private void Navigate_Click(object sender, RoutedEventArgs e)
    {
        // Buttons carry their page index in Tag; a tag that does not parse is ignored.
        if (sender is Button b && int.TryParse(b.Tag?.ToString(), out var i)) Navigate(i);
    }

    /// <summary>
    /// Shows one of five pages: 0 overview, 1 cleanup, 2 analyzer, 3 drive tools, 4 settings. The
    /// index also picks the highlighted nav button, so it has to follow that array's order.
    /// </summary>
    private void Navigate(int i)
    {
        OverviewPage.Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed;
        CleanupPage.Visibility = i == 1 ? Visibility.Visible : Visibility.Collapsed;
        AnalyzerPage.Visibility = i == 2 ? Visibility.Visible : Visibility.Collapsed;
        DrivesPage.Visibility = i == 3 ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = i == 4 ? Visibility.Visible : Visibility.Collapsed;
        (string title, string subtitle) = i switch
        {
            1 => ("SAFE CLEANUP", "Previewable cache and temporary-file recovery"),
            2 => ("STORAGE ANALYZER", "Large files and content-verified duplicates"),
            3 => ("DRIVE TOOLS", "Health, TRIM, Windows optimization and measured benchmark"),
            4 => ("AUTOMATION & SETTINGS", "Automatic SAFE cleaning, startup, OSD and Resource Pet"),
            _ => ("COMMAND CENTER", "Live storage capacity, health and recovery opportunities")
        };
        PageTitle.Text = title; PageSubtitle.Text = subtitle;
        Button[] nav = { NavOverview, NavCleanup, NavAnalyzer, NavDrives, NavSettings };
        foreach (var b in nav) { b.Background = Brushes.Transparent; b.Foreground = FindResource("MutedBrush") as Brush; }
        // Every button is reset to muted first, then only the current one is highlighted.
        nav[i].Background = new SolidColorBrush(Color.FromRgb(25, 48, 68)); nav[i].Foreground = Brushes.White;
    }

    private void StartupChanged(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        var enabled = StartupCheck.IsChecked == true;
        // The preference is saved only if the startup registration succeeded; the result message
        // is logged either way.
        if (StartupManager.Set(enabled, out var message)) { _prefs.StartWithWindows = enabled; SettingsStore.Save(_prefs); }
        Log(message);
    }

    private void AdminChanged(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        _prefs.AlwaysStartAsAdministrator = AdminCheck.IsChecked == true;
        SettingsStore.Save(_prefs);
        Log(_prefs.AlwaysStartAsAdministrator ? "Always Administrator enabled." : "Always Administrator disabled.");
        // Turning the option on while not elevated tries an elevated restart with the current
        // arguments, without the program path. The shutdown happens only if that restart started,
        // and `_allowExit` stops Closing from hiding the window instead.
        if (_prefs.AlwaysStartAsAdministrator && !ElevationManager.IsAdministrator && ElevationManager.Restart(Environment.GetCommandLineArgs().Skip(1)))
        { _allowExit = true; Application.Current.Shutdown(); }
    }
    private void ThresholdChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider value events can fire while InitializeComponent is still building the window,
        // before this label exists.
        if (ThresholdText is null) return;
        ThresholdText.Text = $"{e.NewValue:F0}% used";
        // The label is updated during start-up, but the value is saved only after it.
        if (_initializing) return;
        _prefs.LowSpaceThresholdPercent = (int)e.NewValue;
        SettingsStore.Save(_prefs);
    }

    private void AutomationChanged(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        _prefs.AutoCleanEnabled = AutoCleanCheck.IsChecked == true;
        // Toggling clears any pressure streak, so a re-enabled trigger waits a full sustain
        // period.
        _pressureStarted = null;
        SettingsStore.Save(_prefs);
        var message = _prefs.AutoCleanEnabled
            ? $"Automatic SAFE cleaning enabled for the system volume at {_prefs.AutoCleanThresholdPercent}%."
            : "Automatic cleaning is disabled.";
        UpdateAutomationState(message); Log(message);
    }

    private void AutoSettingsChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Guards against value events raised before all four labels are created.
        if (AutoThresholdText is null || AutoSustainText is null || AutoCooldownText is null || AutoMinimumText is null) return;
        UpdateAutomationLabels();
        if (_initializing) return;
        // All four sliders are read and rounded on any change, so a single handler keeps every
        // automation setting in step.
        _prefs.AutoCleanThresholdPercent = (int)Math.Round(AutoThresholdSlider.Value);
        _prefs.AutoCleanSustainSeconds = (int)Math.Round(AutoSustainSlider.Value);
        _prefs.AutoCleanCooldownMinutes = (int)Math.Round(AutoCooldownSlider.Value);
        _prefs.AutoCleanMinimumMb = (int)Math.Round(AutoMinimumSlider.Value);
        // New settings start a fresh streak, so a changed sustain time is not measured from an old
        // start.
        _pressureStarted = null;
        SettingsStore.Save(_prefs);
        UpdateAutomationState($"Armed • trigger {_prefs.AutoCleanThresholdPercent}% for {_prefs.AutoCleanSustainSeconds}s • {_prefs.AutoCleanCooldownMinutes}m cooldown.");
    }

    private void UpdateAutomationLabels()
    {
        if (AutoThresholdText is null) return;
        AutoThresholdText.Text = $"{AutoThresholdSlider.Value:F0}% used";
        AutoSustainText.Text = $"{AutoSustainSlider.Value:F0} seconds";
        AutoCooldownText.Text = $"{AutoCooldownSlider.Value:F0} minutes";
        AutoMinimumText.Text = $"{AutoMinimumSlider.Value:F0} MB";
    }

    /// <summary>
    /// Reads the visible text of the selected ComboBoxItem, or the fallback when nothing is
    /// selected.
    /// </summary>
    private string ComboText(ComboBox c, string fallback) => (c.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? fallback;
    private string PetCharacter() => (PetCharacterCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "PixelRobot";
    /// <summary>
    /// Matches case-insensitively and falls back to the first item, so an unknown saved value still
    /// leaves a valid selection.
    /// </summary>
    private static void SelectComboTag(ComboBox c, string value) => c.SelectedItem = c.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals(x.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase)) ?? c.Items[0];
    private static void SelectComboText(ComboBox c, string value) => c.SelectedItem = c.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals(x.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase)) ?? c.Items[0];

    /// <summary>
    /// The OSD on/off state and position are applied to the window but not saved to preferences.
    /// </summary>
    private void OsdChanged(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        if (OsdCheck.IsChecked == true)
        {
            _osd.SetPosition(ComboText(OsdPositionCombo, "Top Center"));
            if (!_osd.IsVisible) _osd.Show();
            _osd.Update(SelectedDrive, PrimaryPhysical);
        }
        else _osd.Hide();
    }
    private void OsdPositionChanged(object sender, SelectionChangedEventArgs e) { if (!_initializing) _osd.SetPosition(ComboText(OsdPositionCombo, "Top Center")); }

    /// <summary>
    /// Applies the current control values rather than the saved preferences, then shows the pet and
    /// feeds it fresh data.
    /// </summary>
    private void ShowPet()
    {
        _pet.SetCharacter(PetCharacter());
        _pet.SetScale(PetSizeSlider.Value);
        _pet.Opacity = PetOpacitySlider.Value;
        _pet.SetPosition(ComboText(PetPositionCombo, "Bottom Right"));
        if (!_pet.IsVisible) _pet.Show();
        _pet.Update(SelectedDrive, PrimaryPhysical);
    }

    private void PetChanged(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        _prefs.ResourcePetEnabled = PetCheck.IsChecked == true;
        SettingsStore.Save(_prefs);
        // Hiding leaves the pet window open so it can be shown again later; Cleanup closes it.
        if (_prefs.ResourcePetEnabled) ShowPet(); else _pet.Hide();
    }

    private void PetCharacterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing) return;
        _prefs.ResourcePetCharacter = PetCharacter();
        SettingsStore.Save(_prefs);
        _pet.SetCharacter(_prefs.ResourcePetCharacter);
        _pet.Update(SelectedDrive, PrimaryPhysical);
    }

    private void PetPositionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing) return;
        _prefs.PetPosition = ComboText(PetPositionCombo, "Bottom Right");
        SettingsStore.Save(_prefs);
        _pet.SetPosition(_prefs.PetPosition);
    }

    private void PetSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_initializing) return;
        _prefs.PetSize = e.NewValue;
        SettingsStore.Save(_prefs);
        _pet.SetScale(e.NewValue);
        // Re-applies the position after rescaling, since the anchor depends on the pet's size.
        _pet.SetPosition(ComboText(PetPositionCombo, "Bottom Right"));
    }

    private void PetOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_initializing) return;
        _prefs.PetOpacity = e.NewValue;
        SettingsStore.Save(_prefs);
        _pet.Opacity = e.NewValue;
    }

    /// <summary>
    /// Shows the pet for eight seconds as a preview. Whether to hide it afterwards depends on the
    /// checkbox state at the start of the preview, not at the end.
    /// </summary>
    private async void TestPet_Click(object sender, RoutedEventArgs e)
    {
        var keep = PetCheck.IsChecked == true;
        ShowPet();
        await Task.Delay(8000);
        if (!keep) _pet.Hide();
    }

    private void TogglePetFromTray()
    {
        // Posted to the dispatcher because the tray calls it from its own event context; the
        // checkbox is kept in step with the pet's visibility.
        Dispatcher.BeginInvoke(() =>
        {
            if (_pet.IsVisible)
            {
                _pet.Hide();
                PetCheck.IsChecked = false;
            }
            else
            {
                PetCheck.IsChecked = true;
                ShowPet();
            }
        });
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing only hides the window to the tray unless an exit was requested through the tray
        // or the admin restart.
        if (!_allowExit) { e.Cancel = true; Hide(); return; }
        Cleanup();
    }

    private void ShowFromTray() => Dispatcher.BeginInvoke(() => { Show(); WindowState = WindowState.Normal; Activate(); });
    private void ExitApplication() => Dispatcher.BeginInvoke(() => { _allowExit = true; Application.Current.Shutdown(); });

    /// <summary>
    /// The timer stops first so no tick refreshes or cleans during teardown; a running operation is
    /// then only signalled to cancel, not awaited.
    /// </summary>
    private void Cleanup()
    {
        _timer.Stop();
        _osd.Close();
        _pet.Close();
        _tray.Dispose();
        _operation?.Cancel();
    }
}
