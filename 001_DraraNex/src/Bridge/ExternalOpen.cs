/*
 * Hands a URL to the Windows shell, which opens it with the default browser.
 */
using System.Diagnostics;

namespace DraraNex.Bridge;

public static class ExternalOpen
{
    static void SystemBrowser(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    public static void Open(string url) => SystemBrowser(url);
}
