/*
 * Runs the Extract 3D Model command by opening the docked pane and then starting the model sender
 * with a request whose Export callback produces the model later. Run catches any failure, logs it
 * and reports it to Revit through the message argument. When invoked, the callback pauses so the
 * pane can paint, exports the active 3D view at the configured level of detail and scope, logs
 * timing and size figures, and may save a debug copy. It then wraps the GLB with document, view
 * and version details, or returns null when no GLB was built.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DraraNex.ModelExport;
using DraraNex.ModelExport.Core;
using DraraNex.ModelExport.Core.Sending;
using DraraNex.UI;
using DraraNex.Utils;
using Application = Autodesk.Revit.ApplicationServices.Application;
using View3D = Autodesk.Revit.DB.View3D;

namespace DraraNex.Commands;

/// <summary>
/// The ribbon's Extract 3D Model button. Shows the web app pane and hands the sender an
/// export of the model behind the active 3D view.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class Extract3DModel : IExternalCommand
{
    private static readonly string PluginVersion = typeof(Extract3DModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    private static readonly TimeSpan PaneRepaint = TimeSpan.FromMilliseconds(250);

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) =>
        Run(commandData.Application, ref message);

    internal static Result Run(UIApplication app, ref string message)
    {
        Logger.Info("Extract3DModel command started");

        try
        {
            ShowPane(app);
            // view is null when there is no active document or the active view is not 3D.
            View3D? view = app.ActiveUIDocument?.Document.ActiveView as View3D;
            Logger.Info("Active view: " + (app.ActiveUIDocument?.Document.ActiveView?.Name ?? "none"));

            // Export is only a callback, so no export runs inside Run. view! silences the null
            // warning, and ActiveViewIs3D tells the sender whether view is set.
            RevitModelSend.Sender.Start(new ModelSendRequest
            {
                ApiBaseUrl = PluginConfig.ApiBaseUrl,
                ActiveViewIs3D = view != null,
                Export = () => Export(view!, app.Application),
            });
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.Error("Extract 3D Model failed", ex);
            // message carries the error text back to Revit together with Result.Failed.
            message = ex.Message;
            return Result.Failed;
        }
    }

    internal static void ShowPane(UIApplication app)
    {
        try
        {
            // Any failure opening the pane is only logged, so the export request still goes out.
            DockablePane pane = app.GetDockablePane(Main.DockablePaneId);
            if (!pane.IsShown())
            {
                pane.Show();
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("Could not open the Solrinex AI pane: " + ex.Message);
        }
    }

    // The export is synchronous on the Revit thread and keeps the pane from repainting while
    // it runs, so the pane is first given a moment to draw.
    private static ModelToSend? Export(View3D view, Application revit)
    {
        LetThePaneRepaint();

        int levelOfDetail = PluginConfig.ModelLevelOfDetail;
        ModelExportOutcome outcome = RevitModelExport.Export(view, levelOfDetail, PluginConfig.ModelScope);
        // Invariant culture keeps a dot as the decimal separator in the log, so 12.34 s is written
        // as "12.3".
        string exportSeconds = outcome.ExportTime.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        string buildSeconds = outcome.BuildTime.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        Logger.Info($"Extract 3D Model: view '{view.Name}', level of detail {levelOfDetail}, {outcome.PolymeshCount} polymeshes, {outcome.Failures} failures, " +
            $"export {exportSeconds} s, GLB build {buildSeconds} s");

        if (outcome.Glb == null)
        {
            return null;
        }

        GlbBuildStats stats = outcome.Glb.Stats;
        Logger.Info($"Extract 3D Model: {stats.TriangleCount} triangles ({stats.DegenerateSkipped} degenerate, {stats.NonFiniteSkipped} non-finite skipped), {stats.MaterialCount} materials, " +
            $"bbox_m {stats.BoundingBoxMetres}, original_offset_m {stats.OriginalOffsetMetres}");

        // Byte counts are divided by 1024 × 1024, so 5,242,880 bytes is logged as 5.0 MB.
        Logger.Info(string.Format(CultureInfo.InvariantCulture, "Extract 3D Model: GLB {0:0.0} MB, of which {1} images {2:0.0} MB",
            outcome.Glb.Glb.Length / (1024.0 * 1024.0), stats.ImageCount, stats.ImageBytes / (1024.0 * 1024.0)));

        // For inspecting the export: a copy of the GLB, written only when debug logging is on.
        KeepDebugCopy(outcome.Glb.Glb);

        Document document = view.Document;
        // The title is sent only for a saved document; an unsaved one has an empty PathName and
        // sends null.
        return new ModelToSend(
            outcome.Glb,
            string.IsNullOrEmpty(document.PathName) ? null : document.Title,
            view.Name,
            PluginVersion,
            ModelToSend.RevitAppVersion(revit.SubVersionNumber, revit.VersionBuild));
    }

    private static void LetThePaneRepaint()
    {
        var spent = Stopwatch.StartNew();
        // Pumps the message loop for 250 ms, sleeping 10 ms between passes, so queued paint
        // messages run on this thread before the export blocks it.
        while (spent.Elapsed < PaneRepaint)
        {
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static void KeepDebugCopy(byte[] glb)
    {
        if (!PluginConfig.IsLogEnabled(PluginConfig.LogLevel.Debug))
        {
            return;
        }

        try
        {
            // Each run overwrites the same file in the config folder.
            string path = Path.Combine(PluginConfig.ConfigFolder, "last_model.glb");
            File.WriteAllBytes(path, glb);
            Logger.Debug("Extract 3D Model: wrote " + path);
        }
        catch (Exception ex)
        {
            // A failed write only logs a warning, and the export result is still returned.
            Logger.Warning("Extract 3D Model: could not write last_model.glb: " + ex.Message);
        }
    }

}
