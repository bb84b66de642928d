/*
 * Walks each pair of consecutive planned segments and measures the bend between their start-to-end
 * directions. It plans a coupling for a near-straight joint and an elbow otherwise, attaching the
 * template fitting that links the two source segments when one exists. Bends flagged by
 * BendExceedsStandardElbow add an error diagnostic but still produce an elbow. So n segments give
 * n−1 fittings, and a null, empty or single-segment list gives none.
 */
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>Plans one fitting between each pair of consecutive planned segments.</summary>
    public static class PlannedFittingBuilder
    {
        /// <summary>
        /// Used here only in the diagnostic text. The actual test is
        /// RunTemplateTolerances.BendExceedsStandardElbow.
        /// </summary>
        public const double MaxBendAngleDeg = 90.1;

        public static List<PlannedFitting> Build(List<PlannedSegment> segments, ConduitRunTemplate template,
            List<RunDiagnostic> diagnostics)
        {
            var fittings = new List<PlannedFitting>();
            if (segments == null) return fittings;

            for (int i = 0; i < segments.Count - 1; i++)
            {
                Vec3 dirA = segments[i].End - segments[i].Start;
                Vec3 dirB = segments[i + 1].End - segments[i + 1].Start;
                // The raw angle is normalised by RunTemplateTolerances before it is classified,
                // and that normalised value is what gets stored.
                double bend = RunTemplateTolerances.NormalizeBendToStandard(VecMath.AngleDeg(dirA, dirB));
                TemplateFitting source = FindFittingBetween(template, segments[i].Source, segments[i + 1].Source);

                FittingKind kind;
                if (bend <= RunTemplateTolerances.StraightAngleDeg)
                {
                    kind = FittingKind.Coupling;
                }
                else
                {
                    kind = FittingKind.Elbow;
                    if (RunTemplateTolerances.BendExceedsStandardElbow(bend) && diagnostics != null)
                    {
                        // The error carries the joint index i, while the message numbers bends
                        // starting from 1. A null diagnostics list skips reporting but still plans
                        // the elbow.
                        diagnostics.Add(RunDiagnostic.Error("REBUILD_BEND_TOO_SHARP",
                            "Bend " + (i + 1).ToString() + " is " + bend.ToString("0.##")
                            + "° — sharper than a standard 90° elbow (max " + MaxBendAngleDeg.ToString("0.##") + "°).",
                            i, 0L));
                    }
                }

                // AfterSegmentIndex i ties the fitting to the joint after segment i. Source is
                // null when the template holds no matching fitting.
                fittings.Add(new PlannedFitting
                {
                    Kind = kind,
                    BendAngleDeg = bend,
                    AfterSegmentIndex = i,
                    Source = source
                });
            }
            return fittings;
        }

        private static TemplateFitting FindFittingBetween(ConduitRunTemplate t, TemplateSegment a, TemplateSegment b)
        {
            if (t == null || t.Fittings == null || a == null || b == null) return null;
            foreach (TemplateFitting f in t.Fittings)
            {
                if (f == null) continue;
                // Either orientation matches. If duplicates exist, the first matching fitting in
                // template order wins.
                if ((f.FromSegmentIndex == a.Index && f.ToSegmentIndex == b.Index)
                    || (f.FromSegmentIndex == b.Index && f.ToSegmentIndex == a.Index))
                    return f;
            }
            return null;
        }
    }
}
