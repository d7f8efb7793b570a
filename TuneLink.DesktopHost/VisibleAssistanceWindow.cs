/*
 * Keeps an assistance notice where the user can see it. Reveal restores a minimized window,
 * brings it back onto the primary working area when it lies on no screen, shows it and raises it.
 * IsActuallyVisible answers whether the window is shown, not minimized and on some screen.
 */
namespace TuneLink.DesktopHost;

internal static class VisibleAssistanceWindow
{
    internal static void Reveal(Form window)
    {
        if (window.WindowState == FormWindowState.Minimized)
        {
            window.WindowState = FormWindowState.Normal;
        }
        if (!OnScreen(window))
        {
            var area = Screen.PrimaryScreen?.WorkingArea ?? SystemInformation.WorkingArea;
            window.Location = area.Location;
        }
        window.Show();
        window.BringToFront();
    }

    internal static bool IsActuallyVisible(Form window) =>
        window.Visible && window.WindowState != FormWindowState.Minimized && OnScreen(window);

    private static bool OnScreen(Form window) => Screen.AllScreens.Any(screen => screen.Bounds.IntersectsWith(window.Bounds));
}
