/*
 * Turns a capture request into image bytes exported from a Revit view: Resolve and NamedView
 * produce the element list and view that Render takes, and PlanView picks a floor plan by level.
 * Render chooses the target view, and when elements are given it frames them with their padded
 * union box, applied as a crop or section box inside InRolledBack, so the change and any view
 * created for the capture vanish when the transaction rolls back after export. Export runs one to
 * three ExportOnce passes into a per-call temp folder that Render deletes in its finally block.
 * Requests that cannot be served raise Refusal with a code, while export faults raise
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DraraNex.Bridge.V2
{
    /// <summary>image_capture in Revit: a real ImageExportOptions export of a
    /// known view, to a PNG/JPEG under %TEMP%\SyraTec\capture. The
    /// bytes are returned and the temporary folder is deleted right after.
    ///
    /// The model is never modified. A transaction is only ever used as a
    /// rolled-back envelope around the temporary view or crop changes made
    /// for the capture; it is never committed.
    /// </summary>
    internal static class RevitCapture
    {
        /// <summary>
        /// Carries a short code beside the message so a caller can tell a refused request from a
        /// failed export; the codes raised here are NOT_FOUND and UNSUPPORTED.
        /// </summary>
        public sealed class Refusal : Exception
        {
            public string Code { get; }
            public Refusal(string code, string message) : base(message) { Code = code; }
        }

        /// <summary>Resolve zoomTo to REAL elements, or refuse. Never a silent
        /// substitute: an unresolvable name would otherwise frame the whole
        /// model and hand back a correct-looking picture of something the
        /// agent did not ask for.</summary>
        public static List<Element> Resolve(Document doc, IReadOnlyList<string> zoomTo)
        {
            var found = new List<Element>();
            var missing = new List<string>();
            foreach (var name in zoomTo)
            {
                // Each entry must parse as a whole integer element id; text that does not parse,
                // or an id with no element, counts as missing, and duplicate ids are kept, so the
                // same element can appear twice in the result.
                var e = long.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                    ? doc.GetElement(new ElementId(id))
                    : null;
                if (e == null) { missing.Add(name); continue; }
                found.Add(e);
            }
            // Every missing entry is gathered before refusing, but the message lists at most ten,
            // so twelve bad ids name only the first ten; an empty zoomTo returns an empty list.
            if (missing.Count > 0)
                throw new Refusal("NOT_FOUND",
                    "zoomTo names no element of this document: " + string.Join(", ", missing.Take(10)));
            return found;
        }

        /// <summary>A named view, resolved through RevitViews. Refused where it
        /// cannot be printed, and so cannot be exported as an image.</summary>
        public static View NamedView(Document doc, string viewRef)
        {
            var view = RevitViews.Resolve(doc, viewRef);
            if (!view.CanBePrinted)
                throw new Refusal("UNSUPPORTED", RevitViews.Describe(view) + " cannot be exported as an image");
            return view;
        }

        /// <summary>Refuse a view that cannot be framed on anything. Checked against
        /// the target itself, not a view list, so it serves the active view exactly as
        /// it serves a named one.</summary>
        public static void CheckZoomable(View view)
        {
            // A null view passes without refusal.
            if (view != null && RevitViews.ShowsNoModel(view))
                throw new Refusal("UNSUPPORTED", "zoom_to cannot frame " + RevitViews.Describe(view) +
                    ": a sheet, schedule, drafting view or legend has no section or crop box over " +
                    "the model; capture it without zoom_to");
        }

        /// <summary>A plan view for a level (the named one, else the lowest level that
        /// has one). Refused if there is no such level or floor plan view.</summary>
        public static ViewPlan PlanView(Document doc, string level)
        {
            // Only non-template floor plans that can be printed and have a generating level
            // qualify, so every candidate has a usable GenLevel for the matches below.
            var plans = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan
                            && v.CanBePrinted && v.GenLevel != null)
                .ToList();
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();
            if (level != null)
            {
                // A level matches by case-insensitive name or by numeric id, and the first such
                // level in elevation order wins, so "2" matches a level named "2" as well as the
                // level whose id is 2.
                var named = levels.FirstOrDefault(l => string.Equals(l.Name, level, StringComparison.OrdinalIgnoreCase)
                                                       || (long.TryParse(level, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                                                           && l.Id.Value == id));
                if (named == null) throw new Refusal("NOT_FOUND", "no level named or numbered \"" + level + "\"");
                // Among several plans of one level the lowest id is taken, which keeps the choice
                // the same from call to call.
                return plans.Where(v => v.GenLevel.Id == named.Id).OrderBy(v => v.Id.Value).FirstOrDefault()
                       ?? throw new Refusal("NOT_FOUND", "level \"" + named.Name + "\" has no floor plan view");
            }
            // With no level given, levels are walked from the lowest elevation up, and a level
            // without a plan is skipped rather than refused.
            foreach (var l in levels)
            {
                var v = plans.Where(p => p.GenLevel.Id == l.Id).OrderBy(p => p.Id.Value).FirstOrDefault();
                if (v != null) return v;
            }
            throw new Refusal("NOT_FOUND", "the document has no floor plan view");
        }

        /// <summary>
        /// Deletes warnings during the temporary transaction so they cannot interrupt the capture;
        /// errors are left in place, and processing continues.
        /// </summary>
        private sealed class SilentFailures : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                foreach (var f in accessor.GetFailureMessages())
                    if (f.GetSeverity() == FailureSeverity.Warning) accessor.DeleteWarning(f);
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Defaults stand until ExportOnce fills every field except What, which Export sets.
        /// </summary>
        public sealed class Image
        {
            public byte[] Bytes = Array.Empty<byte>();
            public string Format = "png";
            public int Width, Height;
            public string What = String.Empty;   // which view was exported, for the reply
        }

        /// <summary>Export one view, zoomed onto the given model elements when any.
        /// The elements are framed either by recropping the view to their extent
        /// or by a section box around them in 3D -- both inside a
        /// transaction that is rolled back, so the agent's document never changes.</summary>
        public static Image Render(Document doc, UIDocument uidoc, string viewKind, string angle,
                                   List<Element> zoom, string level, int maxDimension, string format,
                                   View named = null)
        {
            // A fresh GUID folder per call keeps concurrent captures from reading each other's
            // files, and the finally block removes it whatever happens.
            var temp = Path.Combine(Path.GetTempPath(), "SyraTec", "capture", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try
            {
                // The union box is computed before any view is chosen, so zoom elements that have
                // no extent are refused before the plan or view lookup.
                var box = zoom.Count == 0 ? null : Union(zoom);

                View target;
                string what;
                if (viewKind == "plan")
                {
                    var plan = PlanView(doc, level);
                    target = plan;
                    what = "floor plan \"" + plan.Name + "\"";
                    // The crop is made inside the rolled-back transaction and the plan is exported
                    // before rollback; without zoom elements the plan falls through to the plain
                    // export below.
                    if (box != null) return InRolledBack(doc, "SyraTec capture",
                        () => { Crop(plan, box); return Export(doc, plan, temp, maxDimension, format,
                            "floor plan \"" + plan.Name + "\" zoomed to " + zoom.Count + " element(s)"); });
                }
                else if (viewKind == "3d")
                {
                    // The 3D branch always runs inside a transaction, because CreateIsometric adds
                    // a view to the document, and the rollback removes it again.
                    return InRolledBack(doc, "SyraTec capture", () =>
                    {
                        var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                            .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional)
                            ?? throw new Refusal("NOT_FOUND", "the document has no 3D view type");
                        var v3 = View3D.CreateIsometric(doc, vft.Id);
                        // A null angle falls back to iso_se.
                        var (eye, up) = CaptureData.Orientation(angle ?? "iso_se");
                        var dir = new XYZ(eye[0], eye[1], eye[2]);
                        var upv = new XYZ(up[0], up[1], up[2]);
                        // Face the subject: measured from its own extent, so the named angle is where
                        // the thing is rather than merely where the model's origin is.
                        var center = box != null ? (box.Min + box.Max) / 2.0 : ModelCenter(doc);
                        // The eye sits 1000 times the forward vector behind the centre and looks
                        // along it, so with dir (1,0,0) and centre at the origin the eye is at
                        // (-1000,0,0).
                        v3.SetOrientation(new ViewOrientation3D(center - dir * 1000.0, upv, dir));
                        if (box != null) { v3.SetSectionBox(box); v3.IsSectionBoxActive = true; }
                        // Regenerate makes the new orientation and section box take effect before
                        // the export reads the view.
                        doc.Regenerate();
                        return Export(doc, v3, temp, maxDimension, format,
                            "temporary 3D view " + angle + (box != null ? $" zoomed to {zoom.Count} element(s)" : ""));
                    });
                }
                else
                {
                    // Only "named" uses the view passed in; any other kind that is not plan or 3d
                    // captures the active view.
                    target = viewKind == "named"
                        ? (named ?? throw new Refusal("NOT_FOUND", "no view was resolved"))
                        : (doc.ActiveView ?? throw new Refusal("NOT_FOUND", "there is no active view"));
                    what = viewKind == "named" ? "the view " + RevitViews.Describe(target)
                                               : "the active view \"" + target.Name + "\"";
                    if (box != null) return InRolledBack(doc, "SyraTec capture", () =>
                    {
                        // A non-template 3D view is framed with a section box, while every other
                        // view, a 3D template included, is recropped.
                        if (target is View3D v3 && !target.IsTemplate)
                        { v3.SetSectionBox(box); v3.IsSectionBoxActive = true; }
                        else Crop(target, box);
                        doc.Regenerate();
                        return Export(doc, target, temp, maxDimension, format,
                            what + " zoomed to " + zoom.Count + " element(s)");
                    });
                }
                // Without zoom elements the view is exported as it stands, with no transaction.
                return Export(doc, target, temp, maxDimension, format, what);
            }
            finally
            {
                // A failed delete is ignored so cleanup can neither replace the returned image nor
                // hide an exception already thrown.
                try { Directory.Delete(temp, true); } catch { }
            }
        }

        /// <summary>A transaction used ONLY as a rollback envelope for temporary,
        /// never-committed view or crop changes.</summary>
        internal static Image InRolledBack(Document doc, string name, Func<Image> work)
        {
            // The image is produced, and its bytes read, while the transaction is still open, so
            // it shows the temporary state; rollback follows in the finally block whether work
            // returned or threw.
            using var t = new Transaction(doc, name);
            var opts = t.GetFailureHandlingOptions();
            opts.SetFailuresPreprocessor(new SilentFailures());
            // Failures recorded during the transaction are cleared once it has rolled back.
            opts.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(opts);
            t.Start();
            // The status check rolls back only a transaction that is still started.
            try { return work(); }
            finally { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); }
        }

        /// <summary>
        /// Passing null to get_BoundingBox asks for the model extent rather than one view's;
        /// elements without an extent are skipped, and refusal comes only when none has one.
        /// </summary>
        private static BoundingBoxXYZ Union(List<Element> elements)
        {
            XYZ mn = null, mx = null;
            foreach (var e in elements)
            {
                var b = e.get_BoundingBox(null);
                if (b == null) continue;
                mn = mn == null ? b.Min : new XYZ(Math.Min(mn.X, b.Min.X), Math.Min(mn.Y, b.Min.Y), Math.Min(mn.Z, b.Min.Z));
                mx = mx == null ? b.Max : new XYZ(Math.Max(mx.X, b.Max.X), Math.Max(mx.Y, b.Max.Y), Math.Max(mx.Z, b.Max.Z));
            }
            if (mn == null || mx == null) throw new Refusal("NOT_FOUND", "the zoomTo elements have no model extent");
            // A little room around the thing itself, so it is seen in context.
            var pad = (mx - mn) * 0.05 + new XYZ(0.5, 0.5, 0.5);
            return new BoundingBoxXYZ { Min = mn - pad, Max = mx + pad };
        }

        /// <summary>
        /// Averages the extent of model-category, non-type, view-independent elements, and falls
        /// back to the origin when the document has none.
        /// </summary>
        private static XYZ ModelCenter(Document doc)
        {
            XYZ mn = null, mx = null;
            foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType().WhereElementIsViewIndependent())
            {
                if (e.Category == null || e.Category.CategoryType != CategoryType.Model) continue;
                var b = e.get_BoundingBox(null);
                if (b == null) continue;
                mn = mn == null ? b.Min : new XYZ(Math.Min(mn.X, b.Min.X), Math.Min(mn.Y, b.Min.Y), Math.Min(mn.Z, b.Min.Z));
                mx = mx == null ? b.Max : new XYZ(Math.Max(mx.X, b.Max.X), Math.Max(mx.Y, b.Max.Y), Math.Max(mx.Z, b.Max.Z));
            }
            return mn != null && mx != null ? (mn + mx) / 2.0 : XYZ.Zero;
        }

        /// <summary>Recrop a view to a world-space box, keeping the crop box's own
        /// depth. A 3D view is framed with a section box instead.</summary>
        private static void Crop(View view, BoundingBoxXYZ box)
        {
            // All eight world corners are mapped into the crop box's coordinates and their extent
            // taken, because the transform can turn or flip the axes, so the world minimum and
            // maximum alone need not bound the box there.
            var current = view.CropBox;          // in the view's own coordinates
            var local = current.Transform.Inverse;
            var corners = (from x in new[] { box.Min.X, box.Max.X } from y in new[] { box.Min.Y, box.Max.Y }
                           from z in new[] { box.Min.Z, box.Max.Z } select local.OfPoint(new XYZ(x, y, z))).ToList();
            var cropped = new BoundingBoxXYZ
            {
                Transform = current.Transform,
                Min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), current.Min.Z),
                Max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), current.Max.Z),
            };
            // The crop is switched on before the new box is set, so the view is framed by it even
            // when it was uncropped before.
            view.CropBoxActive = true;
            view.CropBox = cropped;
        }

        private static Image Export(Document doc, View view, string temp, int maxDimension, string format, string what)
        {
            // One pass fitted horizontally; a second pass is run vertically only if
            // the first came out too tall.
            var img = ExportOnce(doc, view, temp, maxDimension, format, FitDirectionType.Horizontal,
                format == "jpeg" ? ImageFileType.JPEGMedium : ImageFileType.PNG);
            // With maxDimension 1000, a horizontal fit gives a width of 1000; if a tall view then
            // comes out 1600 high, the vertical pass brings the height down to 1000.
            if (img.Height > maxDimension)
                img = ExportOnce(doc, view, temp, maxDimension, format, FitDirectionType.Vertical,
                    format == "jpeg" ? ImageFileType.JPEGMedium : ImageFileType.PNG);
            // A JPEG still over 3 MiB is exported again at the smallest JPEG quality,
            // fitted along its longer side.
            if (img.Bytes.Length > 3145728 && format == "jpeg")
                img = ExportOnce(doc, view, temp, maxDimension, format,
                    img.Width >= img.Height ? FitDirectionType.Horizontal : FitDirectionType.Vertical,
                    ImageFileType.JPEGSmallest);
            img.What = what;
            return img;
        }

        private static Image ExportOnce(Document doc, View view, string temp, int maxDimension,
                                        string format, FitDirectionType fit, ImageFileType type)
        {
            // Each export uses its own stem and then takes only the file it created,
            // so a pass that wrote nothing new never returns an earlier pass's image.
            var stem = "cap-" + Guid.NewGuid().ToString("N")[..8];
            // Files already in the folder are recorded first, so only files this call writes can
            // be picked below.
            var seen = new HashSet<string>(Directory.GetFiles(temp), StringComparer.OrdinalIgnoreCase);
            var opts = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = Path.Combine(temp, stem),
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = maxDimension,
                FitDirection = fit,
                HLRandWFViewsFileType = type,
                ShadowViewsFileType = type,
                ImageResolution = ImageResolution.DPI_150,
            };
            opts.SetViewsAndSheets(new List<ElementId> { view.Id });
            doc.ExportImage(opts);

            // The written name is matched by the stem as a prefix, and the newest file wins if
            // several match.
            var written = Directory.GetFiles(temp)
                .Where(f => !seen.Contains(f) && Path.GetFileName(f).StartsWith(stem, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault()
                ?? throw new InvalidOperationException("ExportImage produced no file");
            var bytes = File.ReadAllBytes(written);
            // Width and height come from the file itself, not from the requested PixelSize.
            var info = CaptureData.ImageInfo(bytes)
                ?? throw new InvalidOperationException("ExportImage wrote " + Path.GetFileName(written) + ", which is neither PNG nor JPEG");
            // A mismatch raises rather than returning bytes in a format the caller did not ask
            // for.
            if (info.Format != format)
                throw new InvalidOperationException("ExportImage wrote " + info.Format + ", asked " + format);
            return new Image { Bytes = bytes, Format = info.Format, Width = info.WidthPixels, Height = info.HeightPixels };
        }
    }
}
