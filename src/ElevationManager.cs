/*
 * Tells whether the process runs elevated and restarts this exe through the UAC prompt (shell
 * execute with the "runas" verb) when the user wants the program to always run as administrator.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace DiskForgeUltimate;

public static class ElevationManager
{
    public static bool IsAdministrator
    {
        get { using var identity = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); }
    }

    /// <summary>
    /// False when the user declines the prompt or the start fails, so the caller keeps running.
    /// </summary>
    public static bool Restart(IEnumerable<string> args)
    {
        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
            foreach (var a in args) psi.ArgumentList.Add(a);
            return Process.Start(psi) is not null;
        }
        catch { return false; }
    }
}
