/*
 * Sets up Windows Forms and UTF-8 console streams, then chooses a mode from the exact argument
 * list. The options are the two self-tests, a consent preview that takes one mode argument, or,
 * with no arguments, the normal host run by HostContext on the message loop. Any other argument
 * list returns 2 without showing a window.
 */
using TuneLink.Customer;

namespace TuneLink.DesktopHost;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs its main thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Neither encoding writes a byte-order mark, and the input decoder throws on malformed
        // UTF-8 instead of substituting characters.
        Console.InputEncoding = new System.Text.UTF8Encoding(false, true);
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        // No network, CompanionSession, capture or input injection in this mode.
        if (args is { Length: 1 } && args[0] == "--self-test")
        {
            return NativeSelfTest.Run();
        }
        if (args is { Length: 1 } && args[0] == "--native-capture-test")
        {
            return NativeCaptureTest.Run();
        }
        // The mode text is passed through as is, and ConsentPreview's result becomes the exit
        // code.
        if (args is { Length: 2 } && args[0] == "--consent-preview")
        {
            return ConsentPreview.Run(args[1]);
        }
        if (args.Length != 0)
        {
            return 2;
        }

        using var context = new HostContext();
        // Blocks until the context ends the message loop; the using statement then disposes it.
        Application.Run(context);
        return 0;
    }
}
