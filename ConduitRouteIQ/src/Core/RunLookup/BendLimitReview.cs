using System.Globalization;

namespace ConduitRouteIQ.Core.RunLookup
{
    /// <summary>Bend limit review: ONE limit for the whole project, held as a document-level
    /// setting, never a per-template field. It gates REVIEW ONLY — it never blocks validation,
    /// preview, or Run.</summary>
    public static class BendLimitReview
    {
        /// <summary>The default limit; a document-level setting at runtime replaces this
        /// value.</summary>
        public const double DefaultLimitDeg = 360.0;

        /// <summary>Tolerance (deg): a run totalling exactly the limit is WITHIN.</summary>
        public const double ToleranceDeg = 1e-6;

        /// <summary>The advisory the review summary shows when the bend total exceeds the limit —
        /// review-only, never blocking.</summary>
        public const string OverLimitAdvisory =
            "Bend total exceeds the configured limit. Review the route and consider an approved pull point, such as a suitable conduit body or pull box.";

        /// <summary>Evaluate the accumulated-bend limit review. With verified sections it
        /// measures <see cref="SectionAnalysis.MaxSectionKnownDeg"/>, with
        /// <see cref="SectionAnalysis.AnyIncomplete"/> as the incompleteness flag, read as given
        /// and never re-derived here.
        /// <para>Without verified sections evaluation falls back to the whole-run screening sum
        /// (<see cref="BendResult.KnownAngleSumDeg"/> with <see cref="BendResult.Confidence"/>);
        /// a result within the limit is then reported as Review rather than Within Limit and
        /// labelled as not verified. The result never blocks.</para></summary>
        public static LimitReview Evaluate(double limitDeg, BendResult wholeRun, SectionAnalysis sections)
            => Evaluate(limitDeg, ToleranceDeg, wholeRun, sections);

        /// <summary>As above with an explicit tolerance (deg) for seam-noise.</summary>
        public static LimitReview Evaluate(double limitDeg, double tol, BendResult wholeRun, SectionAnalysis sections)
        {
            var r = new LimitReview { LimitDeg = limitDeg, SectionsVerified = sections.SectionsVerified };
            // A non-positive limit switches the review off. An empty run has nothing to measure.
            // Both return NotEvaluated, but only the empty run reports a measured 0; a disabled
            // limit leaves it null.
            if (limitDeg <= 0 || wholeRun.Count == 0)
            {
                r.Status = LimitStatus.NotEvaluated;
                r.MeasuredDeg = wholeRun.Count == 0 ? (double?)0 : null;
                r.Basis = sections.SectionsVerified ? BendEvalBasis.VerifiedSection : BendEvalBasis.WholeRunScreening;
                r.Text = wholeRun.Count == 0 ? "No bends" : "Not evaluated";
                return r;
            }

            double measured;
            bool incomplete;
            if (sections.SectionsVerified)
            {
                // The section path reports the worst single section, not the run total.
                measured = sections.MaxSectionKnownDeg; // persisted proof layer — never recomputed here
                incomplete = sections.AnyIncomplete;
                r.Basis = BendEvalBasis.VerifiedSection;
            }
            else
            {
                measured = wholeRun.KnownAngleSumDeg;
                incomplete = wholeRun.Confidence == MetricConfidence.Incomplete;
                r.Basis = BendEvalBasis.WholeRunScreening;
            }
            r.MeasuredDeg = measured;
            // The tolerance keeps seam noise from flipping a run that sits on the limit. With a
            // 360 limit, a measured 360.0000005 counts as within.
            bool over = measured > limitDeg + tol;
            r.Over = over;
            // Exactly one of RemainingDeg and ExcessDeg is set, and BuildText reads .Value on
            // whichever one Over selects. Inside the tolerance the remainder can be slightly
            // negative.
            r.RemainingDeg = over ? (double?)null : limitDeg - measured;
            r.ExcessDeg = over ? measured - limitDeg : (double?)null;

            // Over is checked before incomplete because an incomplete total is a lower bound, so
            // exceeding the limit is already certain. Incomplete outranks Review.
            if (over) r.Status = LimitStatus.OverLimit;
            else if (incomplete) r.Status = LimitStatus.Incomplete;
            else if (!sections.SectionsVerified) r.Status = LimitStatus.Review; // totals fine, not proven
            else r.Status = LimitStatus.WithinLimit;

            r.Text = BuildText(r, measured, limitDeg, incomplete);
            return r;
        }

        private static string BuildText(LimitReview r, double measured, double limit, bool incomplete)
        {
            string m = Deg(measured), l = Deg(limit);
            // With an unknown fitting angle the measured value only counts known angles, so the
            // real total is at least this.
            string whenUnknown = incomplete ? "≥" : ""; // partial-lower-bound prefix
            string head = whenUnknown + m + " / " + l + " limit";
            string verdict = r.Over
                ? " — exceeds by " + Deg(r.ExcessDeg.Value)
                : " — within limit (" + Deg(r.RemainingDeg.Value) + " left)";
            string basis = "";
            if (r.Basis == BendEvalBasis.WholeRunScreening) basis += " · whole-run screening — pull-point sections not verified";
            if (incomplete) basis += " · incomplete — unknown fitting angle";
            return head + verdict + basis;
        }

        /// <summary>
        /// The invariant culture keeps the decimal point fixed whatever the UI culture is. Output
        /// has at most one decimal, e.g. 90 gives "90°" and 22.5 gives "22.5°".
        /// </summary>
        private static string Deg(double v) => v.ToString("0.#", CultureInfo.InvariantCulture) + "°";
    }
}
