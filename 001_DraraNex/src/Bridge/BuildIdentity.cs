/*
 * Compile-time names and ids for the production build; most unprefixed constants reuse a Release
 * value.
 */
namespace DraraNex.Bridge;

public static class BuildIdentity
{
    public const string ReleaseAssemblyName = "DraraNex";
    public const string ReleaseAddInId = "191b201a-35cf-4667-a23b-4c67a13bb517";
    /// <summary>
    /// The doubled backslash is a C# escape, so the tab text holds a single backslash.
    /// </summary>
    public const string ReleaseRibbonTab = "INTER\\STITIAL";
    public const string ReleaseWebAppButtonText = "Open\nWeb App";
    public const string ReleasePaneTitle = "INTER\\STITIAL";
    public const string ReleasePaneGuid = "B7C8D9E0-F1A2-4B5C-9D8E-7F6A5B4C3D2E";
    public const string ReleaseWebView2Folder = "WebView2";
    public const string ReleaseConfigFolder = "DraraNex_Logs";
    public const string Flavour = "production";
    /// <summary>
    /// Unprefixed names point at the Release constants, so editing a Release value changes both.
    /// </summary>
    public const string AssemblyName = ReleaseAssemblyName;
    public const string AddInId = ReleaseAddInId;
    public const string RibbonTab = ReleaseRibbonTab;
    public const string WebAppButtonText = ReleaseWebAppButtonText;
    public const string PaneTitle = ReleasePaneTitle;
    public const string PaneGuid = ReleasePaneGuid;
    public const string WebView2Folder = ReleaseWebView2Folder;
    /// <summary>
    /// StateFolder and BuildLogFile are literals with no Release counterpart; both repeat the
    /// Flavour text.
    /// </summary>
    public const string StateFolder = "production";
    public const string BuildLogFile = "production.log";
    public const string ConfigFolder = ReleaseConfigFolder;
    public const string LudwigPanelTitle = "Ludwig";
}
