/*
 * Builds a grid of parallel conduit runs from one recorded spine route. Build places the spine's
 * segments at the layout's start point and yaw and joins them into a centerline. It then fixes one
 * horizontal lateral direction per edge and gives each grid cell a lateral and vertical offset,
 * which BuildConduit applies to make that conduit's corners and its own RunRebuildPlan. Checks run
 * only after every cell is built: sequence numbering, neighbour spacing and closest approach.
 * Finish then turns the collected diagnostics and Valid flags into Ok and Feasibility. The layout
 * is only read; the BankResult collects the conduits and every non-Info diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// One conduit's own size/identity inside a bank. Rows/Cols index the conduit's cell; Diameter==0
    /// and empty strings mean “use the bank-level default / the spine's diameter and type”.
    /// </summary>
    public sealed class BankConduitSpec
    {
        /// <summary>
        /// Matched exactly against the zero-based grid indices that Build loops over; a spec whose
        /// cell lies outside the grid is never found.
        /// </summary>
        public int Row;
        public int Col;
        /// <summary>
        /// Only a value above zero overrides; zero or negative falls back to the layout default and
        /// then to the spine.
        /// </summary>
        public double DiameterFeet;
        public string TypeName;
        /// <summary>
        /// RunName and RunNumber are copied to the conduit as they are, with no fallback when they
        /// are null.
        /// </summary>
        public string RunName;
        public string RunNumber;
        public BankConduitSpec() { }
    }

    /// <summary>
    /// Everything that shapes a bank: grid size, per-axis spacing, arrangement, default diameter/type,
    /// optional per-conduit specs, and the placement (start point + rotation + mirror).
    /// </summary>
    public sealed class BankLayout
    {
        public int Rows = 1;
        public int Cols = 2;
        /// <summary>
        /// Four inches, held in feet like every length here.
        /// </summary>
        public double ColSpacingFeet = 4.0 / 12.0;
        public double RowSpacingFeet = 4.0 / 12.0;
        public bool EqualSpacing = true;
        /// <summary>
        /// True: rows stack upward from the spine by <see cref="RowSpacingFeet"/>, so the first row
        /// stays on the design elevation. False: rows are centered vertically on the spine.
        /// </summary>
        public bool MaintainElevations = true;
        /// <summary>
        /// Horizontal puts columns side by side and stacks rows vertically; any other value swaps
        /// the two axes.
        /// </summary>
        public BankArrangement Arrangement = BankArrangement.Horizontal;
        /// <summary>
        /// Changes only the Sequence numbering in AssignSequence, never the geometry.
        /// </summary>
        public bool ReverseOrder;
        public bool Mirror;
        /// <summary>Bank placement: start point (feet) and a horizontal rotation about it.
        /// <see cref="HasStartPoint"/> false means “start at the spine's original anchor”.</summary>
        public Vec3 StartPoint = Vec3.Zero;
        /// <summary>
        /// When false, StartPoint is ignored and the spine's AnchorWorld becomes the rotation
        /// center.
        /// </summary>
        public bool HasStartPoint;
        /// <summary>
        /// Passed as the yaw to VecMath.RotateAboutZ for every segment endpoint, so the whole route
        /// turns rigidly about one center.
        /// </summary>
        public double RotationDeg;

        public double DefaultDiameterFeet;   // 0: the spine's own diameter
        /// <summary>
        /// Used only when the per-conduit spec has a blank type; if this is blank too, the spine's
        /// ConduitTypeName is used.
        /// </summary>
        public string DefaultTypeName;
        /// <summary>
        /// A quarter inch, added to the half-diameter sum in CheckPair but not in the collision
        /// check.
        /// </summary>
        public double MinClearanceFeet = 1.0 / 48.0;

        /// <summary>
        /// Prefix of every RunId; a blank value becomes "bank" there, though the raw value is still
        /// stored on each conduit.
        /// </summary>
        public string BankInstanceId = "bank";
        public string TemplateId;
        public List<BankConduitSpec> ConduitSpecs = new List<BankConduitSpec>();

        /// <summary>
        /// The unclamped product; Build clamps each axis to at least 1, so Rows = 0 gives Count 0
        /// here while one row is still built.
        /// </summary>
        public int Count { get { return Rows * Cols; } }

        /// <summary>
        /// Linear scan that returns the first spec for the cell, so later duplicates are ignored; a
        /// null list or null entries yield null.
        /// </summary>
        public BankConduitSpec SpecFor(int row, int col)
        {
            if (ConduitSpecs != null)
                foreach (BankConduitSpec spec in ConduitSpecs)
                    if (spec != null && spec.Row == row && spec.Col == col) return spec;
            return null;
        }
    }

    /// <summary>One rebuilt conduit of a bank: its own RunInstance id, its grid position, its own
    /// diameter/type, and its own rebuildable plan.</summary>
    public sealed class BankConduit
    {
        public string BankInstanceId;
        public string RunInstanceId;
        public string TemplateId;
        public int Row;
        public int Col;
        /// <summary>
        /// One-based position set by AssignSequence; it stays 0 until then.
        /// </summary>
        public int Sequence;
        public double DiameterFeet;
        public string TypeName;
        public string RunName;
        public string RunNumber;
        public RunRebuildPlan Plan;
        public List<RunDiagnostic> Diagnostics = new List<RunDiagnostic>();
        /// <summary>
        /// Cleared by a collapsed or reversed segment, by any plan error, and by a spacing or
        /// collision failure with a neighbour.
        /// </summary>
        public bool Valid = true;
        /// <summary>
        /// Holds the n + 1 offset corners for a spine of n segments; the collision check compares
        /// these corner lists.
        /// </summary>
        public List<Vec3> Centerline = new List<Vec3>();
    }

    /// <summary>Outcome of an array build: per-conduit plans plus rollup diagnostics.</summary>
    public sealed class BankResult
    {
        public List<BankConduit> Conduits = new List<BankConduit>();
        public List<RunDiagnostic> Diagnostics = new List<RunDiagnostic>();
        /// <summary>
        /// Set only by Finish.
        /// </summary>
        public RunFeasibility Feasibility;
        public bool Ok;
        public int Rows;
        public int Cols;

        public int Count { get { return Conduits.Count; } }
        public int ValidCount { get { int n = 0; foreach (BankConduit c in Conduits) if (c.Valid) n++; return n; } }
        /// <summary>
        /// Counts only the result-level list, which Build fills with Warning and Error entries and
        /// never with Info ones.
        /// </summary>
        public int WarningCount { get { int n = 0; foreach (RunDiagnostic d in Diagnostics) if (d.Severity == RunDiagnosticSeverity.Warning) n++; return n; } }
        public int ErrorCount { get { int n = 0; foreach (RunDiagnostic d in Diagnostics) if (d.Severity == RunDiagnosticSeverity.Error) n++; return n; } }
    }

    /// <summary>
    /// Rule-based conduit-bank rebuilder. The spine's segments are placed at the bank's start point
    /// and rotation and reduced to a centerline; every conduit is an offset copy of that centerline.
    /// Each conduit shifts by its (lateral, vertical) cell offset, the lateral direction kept
    /// horizontal and perpendicular to travel, and bend corners are re-intersected so adjacent legs
    /// stay connected. Mirroring flips the lateral offset.
    /// </summary>
    public static class BankBuilder
    {
        /// <summary>
        /// Codes attached to diagnostics so callers can tell the failure kinds apart.
        /// </summary>
        public const string CodeEmpty = "BANK_EMPTY";
        public const string CodeLegacy = "BANK_LEGACY";
        public const string CodeUnsupported = "BANK_UNSUPPORTED";
        public const string CodeInsufficientSpacing = "BANK_INSUFFICIENT_SPACING";
        public const string CodeCollision = "BANK_COLLISION";
        public const string CodeBendInvalid = "BANK_BEND_INVALID";
        public const string CodeMinSegment = "BANK_MIN_SEGMENT";
        public const string CodeDiameter = "BANK_DIAMETER_UNAVAILABLE";
        public const string CodeDuplicate = "BANK_DUPLICATE";

        /// <summary>
        /// A null layout means all defaults. If Guard rejects the spine, the result carries the
        /// clamped Rows and Cols, has no conduits and is marked Unsupported by Finish.
        /// </summary>
        public static BankResult Build(ConduitRunTemplate spine, BankLayout layout)
        {
            BankResult result = new BankResult();
            if (layout == null) layout = new BankLayout();
            // Zero or negative grid sizes still build at least one row and one column.
            result.Rows = Math.Max(1, layout.Rows);
            result.Cols = Math.Max(1, layout.Cols);
            if (!Guard(spine, result)) { Finish(result); return result; }

            Vec3 rotationCenter = layout.HasStartPoint ? layout.StartPoint : spine.AnchorWorld;
            double yaw = layout.RotationDeg;

            int n = spine.Segments.Count;
            Vec3[] starts = new Vec3[n];       // spine segments in world space
            Vec3[] ends = new Vec3[n];
            Vec3[] segmentDir = new Vec3[n];
            for (int i = 0; i < n; i++)
            {
                TemplateSegment seg = spine.Segments[i];
                // Segment deltas are relative to the anchor: each is rotated by the yaw and then
                // moved to the chosen center.
                Vec3 s = rotationCenter + VecMath.RotateAboutZ(seg.StartDelta, yaw);
                Vec3 e = rotationCenter + VecMath.RotateAboutZ(seg.EndDelta, yaw);
                starts[i] = s;
                ends[i] = e;
                segmentDir[i] = (e - s).Normalized(1e-9);
            }
            // Yields n + 1 corner points; corners[n] is read later as the route's end.
            Vec3[] centerline = RunGeometry.Centerline(starts, ends, segmentDir);
            Vec3[] edgeDir = new Vec3[n];
            // Edge directions come from the joined corners rather than from segmentDir, so the
            // offsets follow the route as it was joined.
            for (int i = 0; i < n; i++) edgeDir[i] = (centerline[i + 1] - centerline[i]).Normalized(1e-9);

            // Consistent lateral per edge along the chain (initial reference from edge 0).
            Vec3[] lat = new Vec3[n];
            // The first edge sets the reference; if it is vertical, the fallback UnitX is used.
            Vec3 runRef = HorizontalPerp(edgeDir[0], VecMath.UnitX);
            lat[0] = runRef;
            for (int i = 1; i < n; i++)
            {
                // Each edge's lateral is computed with the previous one as fallback, so a vertical
                // riser keeps the lateral of the edge before it and conduits stay on the same
                // side.
                lat[i] = HorizontalPerp(edgeDir[i], runRef);
                runRef = lat[i];
            }

            for (int row = 0; row < result.Rows; row++)
            {
                for (int col = 0; col < result.Cols; col++)
                {
                    // Centers the columns on the spine: Cols = 3 at 4 in gives -4, 0 and +4 in;
                    // Cols = 2 gives -2 and +2 in.
                    double colOffset = (col - (result.Cols - 1) / 2.0) * layout.ColSpacingFeet;
                    // Rows = 2 at 4 in gives 0 and +4 in when elevations are kept, and -2 and +2
                    // in when centered.
                    double rowOffset = layout.MaintainElevations ? row * layout.RowSpacingFeet : (row - (result.Rows - 1) / 2.0) * layout.RowSpacingFeet;
                    double lateralDist, verticalDist;
                    if (layout.Arrangement == BankArrangement.Horizontal)
                    {
                        lateralDist = colOffset;
                        verticalDist = rowOffset;
                    }
                    else
                    {
                        lateralDist = rowOffset;
                        verticalDist = colOffset;
                    }
                    // Only the lateral side flips; the vertical offset is unchanged.
                    if (layout.Mirror) lateralDist = -lateralDist;

                    BankConduit conduit = BuildConduit(spine, layout, result, row, col, centerline, edgeDir, lat, lateralDist, verticalDist);
                    result.Conduits.Add(conduit);
                    // Info diagnostics stay on the conduit alone; warnings and errors are also
                    // rolled up into the result.
                    foreach (RunDiagnostic d in conduit.Diagnostics)
                        if (d.Severity != RunDiagnosticSeverity.Info) result.Diagnostics.Add(d);
                }
            }

            // These steps must follow the loop because each looks up neighbours among all the
            // built conduits; Finish must come last because the checks can add errors and clear
            // Valid.
            AssignSequence(result, layout);
            ValidateSpacing(result, layout);
            ValidateCollisions(result, layout);
            Finish(result);
            return result;
        }

        /// <summary>
        /// Example: 0.25 ft becomes "3 in". Invariant culture keeps the decimal point the same in
        /// every locale.
        /// </summary>
        private static string Inches(double feet) { return (feet * 12.0).ToString("0.###", CultureInfo.InvariantCulture) + " in"; }

        private static BankConduit BuildConduit(ConduitRunTemplate spine, BankLayout layout, BankResult result,
            int row, int col, Vec3[] corners, Vec3[] edgeDir, Vec3[] lat, double lateralDist, double verticalDist)
        {
            // Equals the spine segment count; corners holds one more entry.
            int n = edgeDir.Length;
            BankConduitSpec spec = layout.SpecFor(row, col);
            // Precedence is per-conduit spec, then layout default, then spine diameter; each level
            // counts only if above zero.
            double diameter = spec != null && spec.DiameterFeet > 0.0 ? spec.DiameterFeet : (layout.DefaultDiameterFeet > 0.0 ? layout.DefaultDiameterFeet : spine.DiameterFeet);
            string typeName = spec != null && !string.IsNullOrWhiteSpace(spec.TypeName) ? spec.TypeName : (!string.IsNullOrWhiteSpace(layout.DefaultTypeName) ? layout.DefaultTypeName : spine.ConduitTypeName);

            BankConduit conduit = new BankConduit();
            conduit.BankInstanceId = layout.BankInstanceId;
            // Example: bank "B1" at row 0, column 1 gives "B1-r0-c1".
            conduit.RunInstanceId = RunId(layout.BankInstanceId, row, col);
            conduit.TemplateId = !string.IsNullOrWhiteSpace(layout.TemplateId) ? layout.TemplateId : spine.TemplateId;
            conduit.Row = row;
            conduit.Col = col;
            conduit.DiameterFeet = diameter;
            conduit.TypeName = typeName;
            conduit.RunName = spec != null ? spec.RunName : null;
            conduit.RunNumber = spec != null ? spec.RunNumber : null;

            // Lateral is always horizontal; the vertical offset is added on top so the conduit's
            // centerline = spine centerline + lateral offset + vertical offset. On a vertical edge the
            // vertical offset is taken perpendicular to both the edge and its lateral.
            Vec3 verticalUp = new Vec3(0.0, 0.0, verticalDist);
            Vec3[] up = new Vec3[n];
            for (int i = 0; i < n; i++)
                up[i] = VecMath.Cross(VecMath.UnitZ, edgeDir[i]).IsAlmostZero(1e-7) ? VecMath.Cross(edgeDir[i], lat[i]).Normalized(1e-9) * verticalDist : verticalUp;

            Vec3[] offsetCorners = new Vec3[n + 1];
            // The two end corners have one adjacent edge each, so they are simply moved by that
            // edge's lateral and vertical offsets.
            offsetCorners[0] = corners[0] + lat[0] * lateralDist + up[0];
            offsetCorners[n] = corners[n] + lat[n - 1] * lateralDist + up[n - 1];
            for (int k = 1; k < n; k++)
            {
                Vec3 x;
                // An interior corner is where the two offset lines of its adjacent edges meet. If
                // they do not intersect, for example on parallel edges, the corner is just moved
                // by the next edge's offsets.
                if (!RunGeometry.LineIntersect(corners[k - 1] + lat[k - 1] * lateralDist + up[k - 1], edgeDir[k - 1],
                    corners[k] + lat[k] * lateralDist + up[k], edgeDir[k], out x))
                    x = corners[k] + lat[k] * lateralDist + up[k];
                offsetCorners[k] = x;
            }
            for (int i = 0; i <= n; i++) conduit.Centerline.Add(offsetCorners[i]);

            RunRebuildPlan plan = new RunRebuildPlan();
            List<Vec3> points = new List<Vec3>(2 * n);
            double total = 0.0;
            for (int i = 0; i < n; i++)
            {
                Vec3 a = offsetCorners[i];
                Vec3 b = offsetCorners[i + 1];
                double len = a.DistanceTo(b);
                Vec3 d = (b - a).Normalized(1e-9);
                // Half an inch: shorter means the offset corners have nearly met at a bend.
                if (len < 0.5 / 12.0)
                {
                    conduit.Valid = false;
                    plan.Diagnostics.Add(RunDiagnostic.Error(CodeBendInvalid,
                        "Run " + conduit.RunInstanceId + " segment " + (i + 1) + " collapses to " + Inches(len) + " at a bend — the lateral offset is too large for this spacing/diameter.", i));
                }
                else if (d.Dot(edgeDir[i]) < 0.0)
                {
                    conduit.Valid = false;
                    plan.Diagnostics.Add(RunDiagnostic.Error(CodeBendInvalid,
                        "Run " + conduit.RunInstanceId + " segment " + (i + 1) + " reverses (conduits cross) at a bend.", i));
                }
                // Failed segments are still planned, so the plan keeps exactly one PlannedSegment
                // per spine segment.
                total += len;
                points.Add(a);
                points.Add(b);
                TemplateSegment seg = spine.Segments[i];
                plan.Segments.Add(new PlannedSegment { Index = i, Start = a, End = b, LengthFeet = len,
                    Orientation = VecMath.Classify(b - a), ConduitTypeName = typeName, DiameterFeet = diameter,
                    LevelName = !string.IsNullOrWhiteSpace(seg.LevelName) ? seg.LevelName : spine.LevelName, Source = seg });
            }
            plan.WorldPoints = points;
            plan.TotalLengthFeet = total;
            // The fitting builder gets the plan's diagnostics list and runs before the diameter
            // warning and the feasibility rollup below.
            plan.Fittings.AddRange(PlannedFittingBuilder.Build(plan.Segments, spine, plan.Diagnostics));

            // A missing diameter is only a warning; it does not make the conduit invalid.
            if (diameter <= 0.0)
                plan.Diagnostics.Add(RunDiagnostic.Warning(CodeDiameter, "Run " + conduit.RunInstanceId + " has no diameter; set a default or per-conduit size.", -1));
            plan.Feasibility = plan.ErrorCount > 0 ? RunFeasibility.Unsupported : (plan.WarningCount > 0 ? RunFeasibility.OkWithWarnings : RunFeasibility.Ok);
            // Any plan error, including fitting errors, marks the conduit invalid, not only the
            // bend checks above.
            if (plan.ErrorCount > 0) conduit.Valid = false;
            conduit.Plan = plan;
            // Copied so Build can forward the non-Info entries to the result.
            conduit.Diagnostics.AddRange(plan.Diagnostics);
            return conduit;
        }

        /// <summary>
        /// The horizontal unit direction perpendicular to <paramref name="dir"/>. For a vertical
        /// direction the perpendicular is degenerate, so <paramref name="fallback"/> (the previous
        /// edge's lateral) is kept instead.
        /// </summary>
        private static Vec3 HorizontalPerp(Vec3 dir, Vec3 fallback)
        {
            Vec3 z = VecMath.UnitZ;
            Vec3 c = VecMath.Cross(z, dir);
            if (c.IsAlmostZero(1e-7))
            {
                if (!fallback.IsAlmostZero(1e-9))
                    return fallback.Normalized(1e-9);
                return VecMath.UnitX;
            }
            return c.Normalized(1e-9);
        }

        public static string RunId(string bankId, int row, int col)
        {
            return (string.IsNullOrWhiteSpace(bankId) ? "bank" : bankId) + "-r" + row + "-c" + col;
        }

        private static void AssignSequence(BankResult result, BankLayout layout)
        {
            // Sorts a copy so result.Conduits keeps build order. Row-major order numbers cell
            // (0,0) as 1; ReverseOrder makes the last cell 1.
            List<BankConduit> order = new List<BankConduit>(result.Conduits);
            order.Sort((x, y) => x.Row != y.Row ? x.Row.CompareTo(y.Row) : x.Col.CompareTo(y.Col));
            if (layout.ReverseOrder) order.Reverse();
            for (int i = 0; i < order.Count; i++) order[i].Sequence = i + 1;
        }

        /// <summary>
        /// Checks each pair of adjacent cells: the configured center-to-center spacing must cover
        /// half of both diameters plus the minimum clearance.
        /// </summary>
        private static void ValidateSpacing(BankResult result, BankLayout layout)
        {
            // Cell key to conduit, used to find each conduit's right and lower neighbour.
            Dictionary<long, BankConduit> byCell = new Dictionary<long, BankConduit>();
            foreach (BankConduit c in result.Conduits) byCell[Cell(c.Row, c.Col)] = c;
            foreach (BankConduit c in result.Conduits)
            {
                // Looking only right and down checks each adjacent pair exactly once.
                CheckPair(result, layout, byCell, c, c.Row, c.Col + 1, layout.ColSpacingFeet, "column");
                CheckPair(result, layout, byCell, c, c.Row + 1, c.Col, layout.RowSpacingFeet, "row");
            }
        }

        private static void CheckPair(BankResult result, BankLayout layout, Dictionary<long, BankConduit> byCell,
            BankConduit a, int nrow, int ncol, double spacing, string axis)
        {
            BankConduit b; if (!byCell.TryGetValue(Cell(nrow, ncol), out b)) return;
            // Example: two 1 in conduits with the 0.25 in clearance need 1.25 in center to center,
            // so the default 4 in passes.
            double required = (a.DiameterFeet + b.DiameterFeet) / 2.0 + layout.MinClearanceFeet;
            if (spacing + 1e-9 < required)
            {
                // Both neighbours are marked invalid, and one error is added per failing pair.
                a.Valid = false; b.Valid = false;
                result.Diagnostics.Add(RunDiagnostic.Error(CodeInsufficientSpacing,
                    "Insufficient " + axis + " spacing between run " + a.RunInstanceId + " and " + b.RunInstanceId + ": " + Inches(spacing) + " center-to-center needs at least " + Inches(required) + ".", -1));
            }
        }

        private static void ValidateCollisions(BankResult result, BankLayout layout)
        {
            Dictionary<long, BankConduit> byCell = new Dictionary<long, BankConduit>();
            foreach (BankConduit c in result.Conduits) byCell[Cell(c.Row, c.Col)] = c;
            foreach (BankConduit c in result.Conduits)
            {
                CheckCollision(result, byCell, c, c.Row, c.Col + 1);
                CheckCollision(result, byCell, c, c.Row + 1, c.Col);
            }
        }

        private static void CheckCollision(BankResult result, Dictionary<long, BankConduit> byCell, BankConduit a, int nrow, int ncol)
        {
            BankConduit b; if (!byCell.TryGetValue(Cell(nrow, ncol), out b)) return;
            // Conduits built from the same spine have matching corner counts; a mismatch or an
            // empty list skips the pair.
            if (a.Centerline.Count != b.Centerline.Count || a.Centerline.Count == 0) return;
            // Unlike the spacing check, no clearance is added here: touching walls is the limit.
            double required = (a.DiameterFeet + b.DiameterFeet) / 2.0;
            double worst = double.MaxValue;
            // Segment i of one conduit is compared only with segment i of the other, using
            // endpoint-to-segment distances in both directions.
            for (int i = 0; i + 1 < a.Centerline.Count; i++)
            {
                Vec3 a0 = a.Centerline[i], a1 = a.Centerline[i + 1], b0 = b.Centerline[i], b1 = b.Centerline[i + 1];
                worst = Math.Min(worst, Math.Min(Math.Min(PointSegmentDistance(a0, b0, b1), PointSegmentDistance(a1, b0, b1)),
                    Math.Min(PointSegmentDistance(b0, a0, a1), PointSegmentDistance(b1, a0, a1))));
            }
            if (worst + 1e-9 < required)
            {
                a.Valid = false; b.Valid = false;
                result.Diagnostics.Add(RunDiagnostic.Error(CodeCollision,
                    "Runs " + a.RunInstanceId + " and " + b.RunInstanceId + " collide at a bend (closest approach " + Inches(worst) + " < required " + Inches(required) + ").", -1));
            }
        }

        private static double PointSegmentDistance(Vec3 p, Vec3 s, Vec3 e)
        {
            Vec3 d = e - s;
            double len2 = d.Dot(d);
            // Projects p onto the segment and clamps it to the ends; a degenerate segment measures
            // to its start point.
            double t = len2 > 1e-18 ? Math.Max(0.0, Math.Min(1.0, (p - s).Dot(d) / len2)) : 0.0;
            return p.DistanceTo(s + d * t);
        }

        private static bool Guard(ConduitRunTemplate spine, BankResult result)
        {
            // Checks run in order (empty, legacy, unsupported), and only the first failure is
            // reported.
            if (spine == null || spine.Segments == null || spine.Segments.Count == 0)
            { result.Diagnostics.Add(RunDiagnostic.Error(CodeEmpty, "The spine route has no recorded segments.")); return false; }
            if (!spine.IsRebuildable)
            { result.Diagnostics.Add(RunDiagnostic.Error(CodeLegacy, spine.LegacyReason ?? "Legacy/Incompatible spine — re-record it.")); return false; }
            if (spine.ContainsUnsupported)
            { result.Diagnostics.Add(RunDiagnostic.Error(CodeUnsupported, "The spine route contains unsupported elements.")); return false; }
            return true;
        }

        private static void Finish(BankResult result)
        {
            // Ok needs no result errors, at least one conduit, and every conduit still valid.
            result.Ok = result.ErrorCount == 0 && result.Count > 0 && result.ValidCount == result.Count;
            if (!result.Ok)
                result.Feasibility = RunFeasibility.Unsupported;
            else
                result.Feasibility = result.WarningCount > 0 ? RunFeasibility.OkWithWarnings : RunFeasibility.Ok;
        }

        /// <summary>
        /// Packs row into the high bits and col into the low 20 bits: row 1, col 2 gives 1048578.
        /// Keys stay distinct while col is below 2^20.
        /// </summary>
        private static long Cell(int row, int col) { return ((long)row << 20) ^ (uint)col; }
    }
}
