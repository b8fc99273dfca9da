/*
 * The notification-area icon: a WinForms NotifyIcon with the exe's own icon, a menu with one item
 * per dashboard action and a tooltip that shows the selected drive. Its callbacks run on the
 * WinForms event context; MainWindow posts each of them to its own dispatcher.
 */
using System.Drawing;
using WinForms = System.Windows.Forms;
using DiskForgeUltimate.Models;

namespace DiskForgeUltimate;

public sealed class TrayIconService : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;

    public TrayIconService(Action show, Action quickScan, Action clean, Action autoCleanNow, Action togglePet, Func<bool> isPetVisible, Action exit)
    {
        var pet = new WinForms.ToolStripMenuItem("Resource Pet", null, (_, _) => togglePet());
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Open DiskForge", null, (_, _) => show());
        menu.Items.Add("Quick Scan", null, (_, _) => quickScan());
        menu.Items.Add("Safe Clean", null, (_, _) => clean());
        menu.Items.Add("Auto Safe Clean Now", null, (_, _) => autoCleanNow());
        menu.Items.Add(pet);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => exit());
        // The pet item is checked from the pet's real visibility each time the menu opens.
        menu.Opening += (_, _) => pet.Checked = isPetVisible();
        _icon = new WinForms.NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application,
            Text = "DiskForge Ultimate",
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => show();
    }

    /// <summary>
    /// Cut to 63 characters, the tooltip limit that NotifyIcon enforces.
    /// </summary>
    public void Update(DriveSnapshot drive)
    {
        var text = $"DiskForge • {drive.Root} {drive.UsedPercent:F0}% used • {DiskText.Bytes(drive.FreeBytes)} free";
        _icon.Text = text.Length > 63 ? text[..63] : text;
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
