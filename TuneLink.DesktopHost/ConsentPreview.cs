/*
 * Shows the consent dialog on its own, with no session behind it: "approval" for a plain request,
 * "password" for one that also offers password access. Returns 0 when the user agrees, 1 when the
 * user refuses and 2 for any other mode, without showing a window.
 */
namespace TuneLink.Customer;

internal static class ConsentPreview
{
    internal static int Run(string mode)
    {
        if (mode is not ("approval" or "password"))
        {
            return 2;
        }
        using var consent = new ConsentWindow(allowPassword: mode == "password");
        return consent.ShowDialog() == DialogResult.OK ? 0 : 1;
    }
}
