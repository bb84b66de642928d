using System;
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.LengthReporting
{
    /// <summary>
    /// Computes Route Health Scores. Pure and deterministic: no Revit API, no file I/O.
    ///
    /// Circuit score starts at 100 and is reduced by a small set of explicit, documented
    /// deductions. Project score is a weighted blend of the mean circuit score and a
    /// QA-finding penalty, so a dense model with many healthy runs is not dragged down
    /// by a handful of findings.
    /// </summary>
    public static class HealthScoreEngine
    {
        // ----- Circuit deduction weights -------------------------------------
        public const int DeductMissingPanel = 40;
        public const int DeductNoLengthAtAll = 50;
        public const int DeductEstimatedOnly = 25;
        public const int DeductSharedConduit = 10;
        public const int DeductDevicesMissingLocation = 10;
        public const int DeductNoDevices = 15;
        public const int DeductInefficientRoute = 10;

        /// <summary>A modeled route below this efficiency is flagged as inefficient.</summary>
        public const double InefficientRouteThresholdPercent = 40.0;

        // ----- Project deduction per QA category (cap 60) -------------------
        private const int DefaultProjectDeduction = 1;
        private const int MaxProjectQaDeduction = 60;

        /// <summary>
        /// Lookup ignores case. Categories not listed here, null categories and null findings all
        /// cost DefaultProjectDeduction.
        /// </summary>
        private static readonly Dictionary<string, int> ProjectDeductions =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                { "Unassigned circuit", 3 },
                { "Circuit without panel", 3 },
                { "Circuit without modeled conduit", 1 },
                { "Conduit without circuit", 2 },
                { "Estimated-only circuit", 2 },
                { "Missing geometry", 2 },
                { "Shared conduit split", 1 },
                { "Duplicate conduit", 3 },
                { "Tiny conduit segment", 1 },
                { "Design option", 1 },
                { "Inefficient route", 1 },
                { "Phase conflict", 1 },
                { "Linked model", 1 },
                { "Fabrication", 1 },
                { "Disconnected device", 2 }
            };

        /// <summary>
        /// Scores one circuit by setting its HealthScore (0-100) and returning it.
        /// Requires that the conduit length fields on the record are already populated.
        /// </summary>
        public static int ScoreCircuit(CircuitLengthRecord record, CircuitInfo circuit)
        {
            if (record == null)
            {
                return 0;
            }

            int score = 100;

            // No panel is the strongest structural defect on a circuit.
            if (circuit != null && !circuit.HasPanel)
            {
                score -= DeductMissingPanel;
            }

            // No conduit length to hang this circuit on.
            if (record.Source == LengthSource.None)
            {
                score -= DeductNoLengthAtAll;
            }
            else if (record.Source == LengthSource.EstimatedAtoB && !record.HasModeledConduit)
            {
                // A-to-B fallback with nothing underneath it.
                score -= DeductEstimatedOnly;
            }

            if (record.SharedConduitSplit)
            {
                score -= DeductSharedConduit;
            }

            if (circuit != null && circuit.DevicesMissingLocation > 0)
            {
                score -= DeductDevicesMissingLocation;
            }

            // A real (non-feeder) circuit with nothing terminating on it.
            if (circuit != null && circuit.DeviceCount == 0 && !circuit.IsLikelyFeeder)
            {
                score -= DeductNoDevices;
            }

            // An efficiency of 0 means unknown (RouteEfficiency returns 0 when either side is
            // missing), so it is not penalized as inefficient.
            if (record.RouteEfficiencyPercent > 0.0
                && record.RouteEfficiencyPercent < InefficientRouteThresholdPercent)
            {
                score -= DeductInefficientRoute;
            }

            // The deductions can total 40+50+10+10+15+10 = 135, so the score can go below zero.
            if (score < 0) { score = 0; }

            record.HealthScore = score;
            return score;
        }

        /// <summary>
        /// Project health: 70% mean circuit score, 30% QA-finding score.
        /// Returns 100 for a project with no circuits and no findings.
        /// </summary>
        public static int ScoreProject(
            IList<CircuitLengthRecord> records,
            IList<QaFinding> findings)
        {
            double circuitMean = 100.0;
            // With a null or empty list the mean stays at 100, so only findings lower the project
            // score.
            if (records != null && records.Count > 0)
            {
                double sum = 0.0;
                for (int i = 0; i < records.Count; i++)
                {
                    sum += records[i].HealthScore;
                }
                circuitMean = sum / records.Count;
            }

            int deduction = 0;
            if (findings != null)
            {
                for (int i = 0; i < findings.Count; i++)
                {
                    string category = findings[i] != null ? findings[i].Category : null;
                    int weight;
                    if (category == null
                        || !ProjectDeductions.TryGetValue(category, out weight))
                    {
                        weight = DefaultProjectDeduction;
                    }
                    deduction += weight;
                }
            }
            // The cap keeps qaScore at 40 or more, so findings can remove at most 18 of the
            // blended 100.
            if (deduction > MaxProjectQaDeduction)
            {
                deduction = MaxProjectQaDeduction;
            }

            double qaScore = 100.0 - deduction;
            // For example, a mean of 90 with 65 default-weight findings caps at 60, giving qaScore
            // 40 and 0.7×90 + 0.3×40 = 75.
            double blended = 0.7 * circuitMean + 0.3 * qaScore;
            // AwayFromZero turns 84.5 into 85. The default banker's rounding would give 84.
            int rounded = (int)Math.Round(blended, MidpointRounding.AwayFromZero);
            // HealthScore values are read as stored, so the clamp keeps the result within 0-100
            // even if a record holds an out-of-range score.
            if (rounded < 0) { rounded = 0; }
            if (rounded > 100) { rounded = 100; }
            return rounded;
        }

        /// <summary>
        /// Route efficiency: straight-line distance as a share of actual (modeled)
        /// distance, clamped to 100. Returns 0% when either side is missing.
        /// </summary>
        public static double RouteEfficiency(double straightLineFt, double actualFt)
        {
            // Zero doubles as "missing" here, which is what ScoreCircuit's > 0 check relies on.
            if (straightLineFt <= 0.0 || actualFt <= 0.0)
            {
                return 0.0;
            }
            // For example, 30 ft straight-line over 60 ft modeled gives 50%, which is above the
            // 40% threshold.
            double pct = (straightLineFt / actualFt) * 100.0;
            // A modeled length shorter than the straight line would exceed 100%.
            if (pct > 100.0) { pct = 100.0; }
            return pct;
        }
    }
}
