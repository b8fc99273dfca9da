/*
 * The WPF application object. It holds the shared brushes and stays alive when the dashboard is
 * hidden to the tray: only an explicit Shutdown, from the tray's Exit, ends it.
 */
namespace DiskForgeUltimate;

public partial class App : System.Windows.Application
{
}
