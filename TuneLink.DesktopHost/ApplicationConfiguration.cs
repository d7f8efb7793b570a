/*
 * Stands in for the ApplicationConfiguration class that newer Windows Forms generates at build
 * time; net48 has no generator for it. Initialize turns on visual styles and GDI+ text rendering
 * defaults before any window is created.
 */
namespace TuneLink.DesktopHost;

internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
