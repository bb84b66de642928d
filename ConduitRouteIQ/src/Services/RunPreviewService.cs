using System;
using System.Collections.Generic;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Core.ZoneRouting;
using Autodesk.Revit.DB;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Temporary DirectShape preview of a Build Runs plan — the rearranged route as it
    /// will be built. Tagged in the Comments parameter so stale previews are cleaned up;
    /// not a real conduit and not written to the run schema.
    /// All operations are guarded and non-fatal.
    /// </summary>
    public static class RunPreviewService
    {
        /// <summary>
        /// Remove and Exists find previews only by this exact value in Comments (ordinal compare).
        /// Show and ShowBatch must write the same string.
        /// </summary>
        private const string Tag = "CRIQ-RRUN-PREVIEW";

        /// <summary>One run's rebuild outcome, coloured like its source conduit, for the
        /// batch preview.</summary>
        public sealed class PreviewRun
        {
            public RunRebuildPlan Plan;
            public byte R, G, B;
        }

        /// <summary>Paint every rebuilt run's planned route (each in the colour of its
        /// original conduit) in ONE pass, clearing any prior preview first. Nothing
        /// existing is modified. Call inside a transaction (DirectShape.CreateElement is a
        /// document change).</summary>
        public static void ShowBatch(Document doc, View view, IEnumerable<PreviewRun> runs)
        {
            if (doc == null || runs == null) return;
            try
            {
                // Runs inside the caller's transaction and clears every tagged shape, including
                // one made by Show.
                Remove(doc);   // clear the previous batch/preview first
                foreach (var pr in runs)
                {
                    // A run without segments is skipped, so one empty plan doesn't stop the rest
                    // of the batch.
                    if (pr == null || pr.Plan == null || pr.Plan.Segments == null
                        || pr.Plan.Segments.Count < 1) continue;

                    var lines = new List<GeometryObject>();
                    foreach (var seg in pr.Plan.Segments)
                    {
                        var a = ToXyz(seg.Start);
                        var b = ToXyz(seg.End);
                        // Vec3 coordinates are passed through unconverted, so the 0.0001 threshold
                        // is in Revit internal units (feet). Line.CreateBound rejects coincident
                        // endpoints.
                        if (a.DistanceTo(b) < 0.0001) continue;
                        lines.Add(Line.CreateBound(a, b));
                    }
                    if (lines.Count == 0) continue;

                    // One DirectShape per run, in the Generic Model category, so each can carry
                    // its own colour override.
                    var ds = DirectShape.CreateElement(doc,
                        new ElementId(BuiltInCategory.OST_GenericModel));
                    ds.SetShape(lines);
                    Parameter mp = ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    // If Comments can't be set, the shape has no tag, and Remove and Exists will
                    // never find it.
                    if (mp != null && !mp.IsReadOnly) mp.Set(Tag);
                    // Overrides apply to the given view only; in other views the shapes draw with
                    // default graphics.
                    if (view != null)
                    {
                        try
                        {
                            var col = new Color(pr.R, pr.G, pr.B);
                            var ogs = new OverrideGraphicSettings()
                                .SetProjectionLineColor(col)
                                .SetCutLineColor(col);
                            view.SetElementOverrides(ds.Id, ogs);
                        }
                        catch { /* colour is cosmetic */ }
                    }
                }
            }
            catch (Exception ex)
            {
                RunLogger.Warn("RunPreviewService.ShowBatch failed: " + ex.Message);
            }
        }

        /// <summary>Draw the plan as one preview shape made of its segments plus a start
        /// marker. Replaces any prior preview. Returns the new id, or null if nothing could
        /// be drawn.</summary>
        public static ElementId Show(Document doc, RunRebuildPlan plan)
        {
            if (doc == null || plan == null || plan.Segments == null || plan.Segments.Count < 1)
                return null;
            try
            {
                // The old preview is removed before drawing. A plan whose segments are all too
                // short therefore still clears it and returns null.
                Remove(doc);

                var lines = new List<GeometryObject>();
                foreach (var seg in plan.Segments)
                {
                    var a = ToXyz(seg.Start);
                    var b = ToXyz(seg.End);
                    if (a.DistanceTo(b) < 0.0001) continue;         // skip zero-length
                    lines.Add(Line.CreateBound(a, b));
                }
                if (lines.Count == 0) return null;

                // Start marker: a small cube at the run's starting point, so it's obvious
                // where the rebuilt route begins.
                Solid startMarker = BuildStartMarker(ToXyz(plan.Segments[0].Start));
                // The cube is added to the same geometry list as the curves, so segments and
                // marker form one element. A null marker leaves the curves only.
                if (startMarker != null) lines.Add(startMarker);

                DirectShape ds = DirectShape.CreateElement(doc,
                    new ElementId(BuiltInCategory.OST_GenericModel));
                ds.SetShape(lines);
                // Setting the name is optional; a failure here must not lose the preview.
                try { ds.Name = "ConduitRouteIQ Preview"; } catch { }
                Parameter mark = ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (mark != null && !mark.IsReadOnly) mark.Set(Tag);
                // The id is valid only once the caller's transaction commits.
                return ds.Id;
            }
            catch (Exception ex)
            {
                RunLogger.Warn("RunPreviewService.Show failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>Delete every preview previously created by this add-in.</summary>
        public static void Remove(Document doc)
        {
            if (doc == null) return;
            var ids = new List<ElementId>();
            try
            {
                // Scans every DirectShape in the document, not just one view, so previews drawn
                // from any view are cleared.
                foreach (Element e in new FilteredElementCollector(doc)
                                            .OfClass(typeof(DirectShape)))
                {
                    Parameter mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if (mark != null && string.Equals(mark.AsString(), Tag, StringComparison.Ordinal))
                        ids.Add(e.Id);
                }
                // One Delete call for all ids; this needs an open transaction. On failure it is
                // logged and no ids are deleted.
                if (ids.Count > 0) doc.Delete(ids);
            }
            catch (Exception ex)
            {
                RunLogger.Warn("RunPreviewService.Remove failed: " + ex.Message);
            }
        }

        /// <summary>True if our preview shape is already in the document.</summary>
        public static bool Exists(Document doc)
        {
            if (doc == null) return false;
            try
            {
                foreach (Element e in new FilteredElementCollector(doc)
                                            .OfClass(typeof(DirectShape)))
                {
                    Parameter mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    // True for any tagged shape, including those from ShowBatch.
                    if (mark != null && string.Equals(mark.AsString(), Tag, StringComparison.Ordinal))
                        return true;
                }
            }
            catch { }
            // Any failure during the scan is reported as no preview.
            return false;
        }

        /// <summary>A small axis-aligned cube (~0.5 ft) centred at the run's starting
        /// point. Extruded along +Z from below the point. Null on any failure (caller just
        /// skips it).</summary>
        private static Solid BuildStartMarker(XYZ center)
        {
            try
            {
                // With h = 0.25 ft the cube is 0.5 ft per side. For a centre at z = 3 the base
                // sits at 2.75 and the top at 3.25, so the point is in the middle.
                double h = 0.25;                 // half-size: marker footprint is ~0.5 ft square
                double height = 2.0 * h;         // ~0.5 ft tall cube
                var p0 = new XYZ(center.X - h, center.Y - h, center.Z - h);
                var p1 = new XYZ(center.X + h, center.Y - h, center.Z - h);
                var p2 = new XYZ(center.X + h, center.Y + h, center.Z - h);
                var p3 = new XYZ(center.X - h, center.Y + h, center.Z - h);

                // The four edges run p0→p1→p2→p3→p0, counter-clockwise seen from +Z. The extrusion
                // needs a closed loop.
                var loop = new CurveLoop();
                loop.Append(Line.CreateBound(p0, p1));
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p0));

                var loops = new List<CurveLoop> { loop };
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    loops, XYZ.BasisZ, height);
            }
            catch { return null; }   // marker is cosmetic — never fail the whole preview
        }

        /// <summary>
        /// A straight copy with no unit conversion.
        /// </summary>
        private static XYZ ToXyz(Vec3 v)
        {
            return new XYZ(v.X, v.Y, v.Z);
        }
    }
}
