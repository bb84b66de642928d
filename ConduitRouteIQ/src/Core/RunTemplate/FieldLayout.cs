using System;
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    public sealed class FieldLayoutOptions
    {
        public bool IncludeCouplings { get; set; }
        /// <summary>Lengths are rounded to 1/FractionDenominator inch (8 = eighths).</summary>
        public int FractionDenominator { get; set; } = 8;
        public string RouteName { get; set; }
    }

    /// <summary>One point a fitter marks in the field: where it is in the host model and what it says.</summary>
    public sealed class FieldLayoutPoint
    {
        public FieldPointKind Kind { get; set; }
        public Vec3 Host { get; set; }
        public string Label { get; set; }
    }

    public sealed class FieldLayoutReport
    {
        public List<FieldLayoutPoint> Points { get; } = new List<FieldLayoutPoint>();
        public int Count => Points.Count;
    }

    /// <summary>
    /// Turns a recorded run into field layout points: its start, each bend (a bend between a
    /// vertical and a level segment is a rise/drop), couplings when asked for, and its end, each
    /// labelled with its distance along the run from the start.
    /// </summary>
    public static class FieldLayoutBuilder
    {
        public static FieldLayoutReport Build(ConduitRunTemplate template, FieldLayoutOptions options)
        {
            var report = new FieldLayoutReport();
            // An empty or missing run gives an empty report, not an error. The start and end
            // points need at least one segment.
            if (template?.Segments == null || template.Segments.Count == 0) return report;
            if (options == null) options = new FieldLayoutOptions();

            // The copy is sorted by Index, so distances build up in run order and the template's
            // own list keeps its order.
            var segs = new List<TemplateSegment>(template.Segments);
            segs.Sort((a, b) => a.Index.CompareTo(b.Index));
            var anchor = template.HasAnchorWorld
                ? new Vec3(template.AnchorWorldX, template.AnchorWorldY, template.AnchorWorldZ) : Vec3.Zero;

            // This holds the running length at each segment's end. For example, segments of 10 ft
            // and 4 ft give 10 and 14.
            var distanceAtEnd = new Dictionary<int, double>();
            double run = 0;
            foreach (var s in segs)
            {
                run += s.LengthFeet;
                distanceAtEnd[s.Index] = run;
            }

            Add(report, options, FieldPointKind.Start, anchor + segs[0].StartDelta, 0, "Start");

            // A null list means no fittings. Fittings are taken in order of the segment they
            // follow, so bend numbers count up along the run.
            var fittings = new List<TemplateFitting>(template.Fittings ?? new List<TemplateFitting>());
            fittings.Sort((a, b) => a.FromSegmentIndex.CompareTo(b.FromSegmentIndex));
            int bends = 0, couplings = 0;
            double legs = 0;   // both legs of every elbow passed, which the conduits' lengths leave out
            foreach (var f in fittings)
            {
                var from = segs.Find(s => s.Index == f.FromSegmentIndex);
                var to = segs.Find(s => s.Index == f.ToSegmentIndex);
                if (from == null) continue;
                var at = anchor + (f.FromSegmentEnd == 0 ? from.StartDelta : from.EndDelta);
                // A fitting on a segment's start end sits at that segment's start, so the
                // segment's length is taken back off. legs adds the elbow legs passed so far.
                double dist = distanceAtEnd[from.Index] - (f.FromSegmentEnd == 0 ? from.LengthFeet : 0) + legs;
                if (f.Kind == FittingKind.Elbow)
                {
                    // Rises/drops and bends share one counter, so labels can run Bend 1, Rise/Drop
                    // 2.
                    bends++;
                    // a bend is marked where the two conduits' centrelines meet, not where the straight conduit stops
                    if (to != null && RunGeometry.LineIntersect(anchor + from.StartDelta, from.EndDelta - from.StartDelta,
                                                                anchor + to.StartDelta, to.EndDelta - to.StartDelta, out var corner))
                    {
                        // This point's distance gets only the leg up to the corner, while legs
                        // gets both legs. Every later point and the end therefore include the
                        // whole elbow.
                        dist += corner.DistanceTo(at);
                        legs += corner.DistanceTo(at) + corner.DistanceTo(anchor + (f.ToSegmentEnd == 0 ? to.StartDelta : to.EndDelta));
                        at = corner;
                    }
                    // It is a rise or drop only when exactly one of the two conduits is vertical.
                    // Two vertical or two level conduits make an ordinary bend.
                    bool riseDrop = to != null
                        && (from.Orientation == SegmentOrientation.Vertical) != (to.Orientation == SegmentOrientation.Vertical);
                    Add(report, options, riseDrop ? FieldPointKind.RiseDrop : FieldPointKind.Bend, at, dist,
                        (riseDrop ? "Rise/Drop " : "Bend ") + bends + " (" + f.BendAngleDeg.ToString("0.#") + "°)");
                }
                else if (f.Kind == FittingKind.Coupling && options.IncludeCouplings)
                {
                    couplings++;
                    Add(report, options, FieldPointKind.Coupling, at, dist, "Coupling " + couplings);
                }
            }

            var last = segs[segs.Count - 1];
            Add(report, options, FieldPointKind.End, anchor + last.EndDelta, run + legs, "End");
            return report;
        }

        private static void Add(FieldLayoutReport report, FieldLayoutOptions options, FieldPointKind kind,
                                Vec3 host, double distanceFeet, string what)
        {
            string prefix = string.IsNullOrWhiteSpace(options.RouteName) ? "" : options.RouteName + " — ";
            report.Points.Add(new FieldLayoutPoint
            {
                Kind = kind,
                Host = host,
                Label = prefix + what + " @ " + FeetInches(distanceFeet, options.FractionDenominator),
            });
        }

        /// <summary>Feet-inches to the nearest 1/denominator inch, e.g. 12'-3 1/2".</summary>
        private static string FeetInches(double feet, int denominator)
        {
            if (denominator < 1) denominator = 1;
            // The value is rounded to whole ticks before splitting, so a carry rolls into inches
            // and feet. For example, 12.29167 ft at eighths is 1180 ticks: 12 ft, 3 in and 4/8,
            // reduced to 12'-3 1/2".
            long ticks = (long)Math.Round(Math.Abs(feet) * 12.0 * denominator);
            long ft = ticks / (12 * denominator);
            long rem = ticks % (12 * denominator);
            long inches = rem / denominator;
            long num = rem % denominator, den = denominator;
            for (long g = Gcd(num, den); g > 1; g = Gcd(num, den)) { num /= g; den /= g; }
            string text = ft + "'-" + inches + (num > 0 ? " " + num + "/" + den : "") + "\"";
            // The sign is added only when a nonzero tick count remains, so a tiny negative
            // distance prints as 0'-0".
            return feet < 0 && ticks > 0 ? "-" + text : text;
        }

        private static long Gcd(long a, long b) => b == 0 ? a : Gcd(b, a % b);
    }
}
