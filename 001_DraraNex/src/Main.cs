/*
 * Wires the add-in into Revit when it loads. OnStartup creates the bridge that carries work from
 * the web panel to the Revit API, records the host version and startup details, and installs the
 * write host with a callback that raises that bridge. It then registers the dockable web panel and
 * builds a ribbon panel of commands, plus a separate panel holding the save-before-plan toggle.
 * Static members keep the bridge, pane provider and toggle button reachable from commands.
 * UpdateConsentButton relabels the toggle later, and OnShutdown disposes the bridge.
 */
using System;
using System.IO;
using System.Reflection;

using Autodesk.Revit.UI;
using DraraNex.UI;
using DraraNex.Utils;
using DraraNex.Bridge;
using DraraNex.Bridge.V2;
using System.Windows.Media.Imaging;

namespace DraraNex;

/// <summary>
/// Main application entry point for the DraraNex Revit add-in.
///
/// This class is responsible for:
/// - Initializing the plugin on Revit startup (OnStartup)
/// - Cleaning up resources on Revit shutdown (OnShutdown)
/// - Creating and managing the ribbon tab and buttons
/// - Registering the web app pane as a dockable pane
/// - Providing access to the static WebAppPane instance
/// </summary>
public class Main : IExternalApplication
{
    // Public accessor for the dockable pane
    public static DockablePaneId DockablePaneId => _dockablePaneId;
    /// <summary>
    /// The pane is registered under this id, so anything that looks the pane up must use the same
    /// value.
    /// </summary>
    private static DockablePaneId _dockablePaneId = new(new Guid("B7C8D9E0-F1A2-4B5C-9D8E-7F6A5B4C3D2E"));

    private const string RibbonTabName = "INTER\\STITIAL";
    private const string WebAppButtonText = "Open\nWeb App";
    private const string PaneTitle = "INTER\\STITIAL";

    // Static references for global access
    private static WebAppPaneProvider _provider;
    /// <summary>
    /// Set in OnStartup and cleared in OnShutdown, so CadBridge is null before startup and after
    /// shutdown.
    /// </summary>
    private static CadBridgeExternalEventHandler _cadBridge;

    /// <summary>Provides access to the CadBridgeExternalEventHandler for global navigation.</summary>
    public static CadBridgeExternalEventHandler CadBridge => _cadBridge;

    // Kept so that its label can be changed after the ribbon is built.
    // Null when the panel could not be added.
    private static PushButton _consentButton;

    /// <summary>
    /// The Revit version the plugin runs in (e.g. "2024"), read once
    /// at startup and handed to the page.
    /// </summary>
    public static string HostVersion { get; private set; }

    /// <summary>
    /// Returns null instead of throwing, so a version that cannot be read leaves HostVersion null
    /// without aborting startup.
    /// </summary>
    private static string ReadHostVersion(UIControlledApplication application)
    {
        try
        {
            var app = application.ControlledApplication;
            return EmbedParameters.HostVersion(app.SubVersionNumber, app.VersionNumber);
        }
        catch (Exception ex)
        {
            Logger.Warning($"Revit's version is not available for the page: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Where this build finds the Ludwig interface, resolved once when the
    /// process starts.
    /// </summary>
    public static WebAppOrigin WebApp { get; } = ResolveWebApp();

    /// <summary>
    /// Environment.GetEnvironmentVariable is passed as the lookup, so the process environment
    /// decides the web app location, once, when Main's static members initialize.
    /// </summary>
    private static WebAppOrigin ResolveWebApp() =>
        WebAppOrigin.ForThisBuild(Environment.GetEnvironmentVariable);

    /// <summary>
    /// Gets the static WebAppPane instance for sending data to the web app.
    /// Returns null if the pane hasn't been initialized yet.
    /// </summary>
    public static WebAppPane GetWebAppPane()
    {
        // Null until RegisterDockablePane has created the provider, so callers must check the
        // result.
        return _provider?.WebAppPane;
    }

    /// <summary>
    /// The plugin's entry point. Called by Revit when the add-in is loaded.
    /// Initializes the bridge, creates the ribbon UI, and registers the dockable pane.
    /// </summary>
    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            Logger.Info("DraraNex starting up");

            // Initialize the bridge for thread communication between WebView2 and Revit API
            _cadBridge = new CadBridgeExternalEventHandler();

            Logger.Debug($"Revit version: {application.ControlledApplication.VersionNumber}");
            Logger.Debug($"Revit build: {application.ControlledApplication.VersionBuild}");

            HostVersion = ReadHostVersion(application);

            // Written through DevBuildLog so the assembly identity, its location, the Revit build
            // and the web app origin reach disk even when logging is off.
            DevBuildLog.Write("startup "
                + Assembly.GetExecutingAssembly().GetName().Name + " "
                + Assembly.GetExecutingAssembly().GetName().Version + " from " + Assembly.GetExecutingAssembly().Location + ", "
                + "Revit " + application.ControlledApplication.VersionNumber + " ("
                + application.ControlledApplication.VersionBuild + "); "
                + "webapp " + WebApp.Describe());

            // V2 writes are raised through the CAD bridge's external event.
            var bridge = _cadBridge;
            // The lambda captures the local instance created above rather than reading the static
            // field each time.
            RevitWriteHost.Install(application, () => bridge.RaiseForV2());

            // Any exception from here on, whether from the tab, the panel, the pane or a button,
            // falls to the catch below, which reports it and returns Failed.
            application.CreateRibbonTab(RibbonTabName);

            var panel = application.CreateRibbonPanel(RibbonTabName, "Application");

            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            Logger.Debug($"Assembly path: {assemblyPath}");

            // Load images for the ribbon buttons
            byte[] logo_resize = (byte[])Resources.ResourceManager.GetObject("logo_resize", Resources.Culture);
            // GetObject returns null for a missing resource and the cast keeps it null. Each image
            // is applied only after a null check, so a missing icon leaves its button without a
            // picture.
            byte[] view_icon_resize = (byte[])Resources.ResourceManager.GetObject("view_icon_resize", Resources.Culture);
            byte[] settings = (byte[])Resources.ResourceManager.GetObject("settings", Resources.Culture);
            // Registered before the buttons are added. An error here is rethrown and fails the
            // whole startup, unlike a failure of the consent toggle.
            RegisterDockablePane(application);

            // Add push button for web app
            var showPaneData = new PushButtonData(
                "ShowWebApp",
                WebAppButtonText,
                assemblyPath,
                "DraraNex.Commands.ShowWebAppCommand"
            )
            {
                ToolTip = "Open the Interstitial AI web interface."
            };

            if (logo_resize != null)
                showPaneData.LargeImage = LoadImageFromByteArray(logo_resize);

            // Revit resolves the class name given to PushButtonData from the assembly at
            // assemblyPath when the button is clicked, so it must match the command's full type
            // name.
            panel.AddItem(showPaneData);

            var extract3DViewData = new PushButtonData(
                "Extract3DView",
                "Extract\n3D View",
                assemblyPath,
                "DraraNex.Commands.Extract3DView"
            )
            {
                ToolTip = "Extract current 3D view and send to web app."
            };

            if (view_icon_resize != null)
                extract3DViewData.LargeImage = LoadImageFromByteArray(view_icon_resize);

            panel.AddItem(extract3DViewData);

            var extractModelData = new PushButtonData(
                "Extract3DModel",
                "Extract\n3D Model",
                assemblyPath,
                "DraraNex.Commands.Extract3DModel"
            )
            {
                ToolTip = "Send the building in the active 3D view to the web app as a 3D model, to place it in a Location Placement."
            };

            // The model button reuses the view icon.
            if (view_icon_resize != null)
                extractModelData.LargeImage = LoadImageFromByteArray(view_icon_resize);

            panel.AddItem(extractModelData);

            panel.AddSeparator();

            // Add push button for ViewLogs
            var viewLogsData = new PushButtonData(
                "ViewLogs",
                "Settings",
                assemblyPath,
                "DraraNex.Commands.ViewLogsCommand"
            )
            {
                ToolTip = "Configure export settings and view logs."
            };

            if (settings != null)
                viewLogsData.LargeImage = LoadImageFromByteArray(settings);

            panel.AddItem(viewLogsData);

            // Added last and in its own panel, and its failures are swallowed, so the buttons
            // above remain usable.
            AddConsentToggle(application, assemblyPath);

            Logger.Info("DraraNex startup successful");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.Error("Startup failed", ex);
            TaskDialog.Show("Startup Error", $"Failed to start DraraNex:\n\n{ex.Message}\n\n" +
                           $"Config folder: {PluginConfig.ConfigFolder}");
            return Result.Failed;
        }
    }

    private void RegisterDockablePane(UIControlledApplication application)
    {
        try
        {
            _provider = new WebAppPaneProvider();
            _provider.GetDockablePane();

            application.RegisterDockablePane(
                _dockablePaneId,
                PaneTitle,
                _provider
            );

            Logger.Debug("Dockable pane registered");
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to register dockable pane", ex);
            // Rethrowing lets OnStartup's catch show the error and return Failed.
            throw;
        }
    }

    private static void AddConsentToggle(UIControlledApplication application, string assemblyPath)
    {
        try
        {
            var panel = application.CreateRibbonPanel(RibbonTabName, "Ludwig");

            var data = new PushButtonData(
                "ToggleSaveBeforePlan",
                "Save before\nplan: off",
                assemblyPath,
                "DraraNex.Commands.ToggleSaveBeforePlanCommand")
            {
                ToolTip = "Ludwig may save my model before a plan: when on, a plan's snapshot of a model with unsaved changes "
                    + "first saves it (Revit's own Save, your backup settings), then keeps a copy. When off, such a model gets "
                    + "no snapshot (undo only)."
            };

            // The as cast leaves _consentButton null if AddItem returns some other item type, and
            // UpdateConsentButton tolerates that.
            _consentButton = panel.AddItem(data) as PushButton;

            // Show the remembered setting on the button.
            var host = RevitWriteHost.Instance;
            // When the write host instance is absent, the button keeps its initial "off" label.
            if (host != null)
                UpdateConsentButton(host.ConsentNow(), host.ConsentOverridden);
        }
        catch (Exception ex)
        {
            // A button that failed to appear is not worth refusing to start over.
            DevBuildLog.Write("consent toggle not added: " + ex.Message);
        }
    }

    /// <param name="overridden">
    /// True when the environment answered, so that the button does not
    /// pretend it decides.
    /// </param>
    public static void UpdateConsentButton(bool effective, bool overridden)
    {
        // Before the toggle exists, or when it failed to build, updates are ignored. For example,
        // effective true with overridden true gives "Save before\nplan: on (env)".
        if (_consentButton == null)
            return;

        // "on"/"off": the button shows the setting itself, not what a click will do.
        _consentButton.ItemText = "Save before\nplan: " + (effective ? "on" : "off") + (overridden ? " (env)" : "");
    }

    /// <summary>
    /// Called by Revit when the add-in is unloaded (typically just before Revit exits).
    /// Cleans up the bridge and any other resources.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application)
    {
        Logger.Info("DraraNex shutting down");

        // Dispose of the bridge and free its resources
        _cadBridge?.Dispose();
        // Clearing the field makes a repeated shutdown a no-op and lets CadBridge return null
        // afterwards.
        _cadBridge = null;

        return Result.Succeeded;
    }

    /// <summary>
    /// Converts a resource image (byte array) into a WPF ImageSource for ribbon buttons.
    /// </summary>
    public BitmapImage LoadImageFromByteArray(byte[] imageData)
    {
        try
        {
            // The stream is disposed when the method returns, so CacheOption.OnLoad is needed to
            // decode the pixels during EndInit instead of reading later from a closed stream.
            using var ms = new MemoryStream(imageData);
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = ms;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze(); // Make it thread-safe
            return image;
        }
        catch (Exception ex)
        {
            Logger.Warning($"Failed to load image: {ex.Message}");
            // Callers assign this null to LargeImage, which leaves the button without an image
            // instead of failing startup.
            return null;
        }
    }
}
