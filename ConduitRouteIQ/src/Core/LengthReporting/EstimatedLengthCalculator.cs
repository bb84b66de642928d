using System;

namespace ConduitRouteIQ.Core.LengthReporting
{
    /// <summary>
    /// Helper for Estimated A-to-B. Pure and testable: computes a straight-line
    /// 3D distance from two points given as raw doubles so it has no Revit dependency,
    /// then optionally applies a client drop/rise allowance.
    /// </summary>
    public static class EstimatedLengthCalculator
    {
        /// <summary>Straight-line 3D distance between two points, in project units.</summary>
        public static double Distance3D(
            double x1, double y1, double z1,
            double x2, double y2, double z2)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            double dz = z2 - z1;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Applies a drop/rise allowance: percent of base plus a flat foot adder.
        /// Negative inputs are treated as zero.
        /// </summary>
        public static double ApplyAllowance(
            double rawFt,
            double allowancePercent,
            double allowanceFlatFt)
        {
            // A zero or negative base (as from missing endpoints) returns 0 before the flat adder,
            // so an unknown run never reports a length made of allowance alone.
            if (rawFt <= 0.0)
            {
                return 0.0;
            }
            // Negative allowances are clamped so the result is never shorter than the raw
            // distance.
            double pct = allowancePercent > 0 ? allowancePercent : 0.0;
            double flat = allowanceFlatFt > 0 ? allowanceFlatFt : 0.0;
            // For example, 100 ft at 10% plus 5 ft flat gives 100 × 1.10 + 5 = 115 ft.
            return rawFt * (1.0 + pct / 100.0) + flat;
        }

        /// <summary>
        /// Estimated length for one circuit: straight-line panel-to-device distance,
        /// then allowance. Returns 0 when either endpoint is unknown.
        /// </summary>
        public static double EstimateCircuit(
            CircuitInfo circuit,
            double allowancePercent,
            double allowanceFlatFt)
        {
            // With either location unknown, this returns 0 rather than measuring from default
            // coordinates.
            if (circuit == null || !circuit.HasPanelLocation || !circuit.HasDeviceLocation)
            {
                return 0.0;
            }
            double raw = Distance3D(
                circuit.PanelX, circuit.PanelY, circuit.PanelZ,
                circuit.DeviceX, circuit.DeviceY, circuit.DeviceZ);
            return ApplyAllowance(raw, allowancePercent, allowanceFlatFt);
        }
    }
}
