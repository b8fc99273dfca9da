/*
 * The two kernel32 console calls that the command-line mode makes: a WinExe has no console of its
 * own, so CliOutput first attaches to the parent's console and otherwise allocates a new one.
 */
using System.Runtime.InteropServices;

namespace DiskForgeUltimate;

internal static class NativeConsole
{
    /// <summary>
    /// uint.MaxValue (ATTACH_PARENT_PROCESS) attaches to the console of the process that started
    /// this one.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool AttachConsole(uint processId);

    /// <summary>
    /// Fails harmlessly when the process already has a console.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool AllocConsole();
}
