using System;
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// A lightweight, Revit-independent projection of a connector for selection.
    /// </summary>
    public struct ConnectorRef
    {
        public int Index;
        public Vec3 Origin;
        public Vec3 Direction;
        public int Domain;
        public double Radius;
        public bool IsConnected;

        public ConnectorRef(int index, Vec3 origin, Vec3 direction, int domain, double radius, bool isConnected)
        {
            Index = index; Origin = origin; Direction = direction; Domain = domain;
            Radius = radius; IsConnected = isConnected;
        }
    }

    public sealed class PairingResult
    {
        public bool Ok;
        /// <summary>
        /// Index echoes ConnectorRef.Index, not the position in the candidate list.
        /// </summary>
        public int Index;        // -1 when !Ok
        public string Reason;

        public static PairingResult Chosen(int index, string reason)
        {
            return new PairingResult { Ok = true, Index = index, Reason = reason };
        }
        public static PairingResult None(string reason)
        {
            return new PairingResult { Ok = false, Index = -1, Reason = reason };
        }
    }

    /// <summary>
    /// When several connectors coincide at the target, choose the one whose Direction
    /// best matches the expected direction. A geometric tie is never a silent pick.
    /// </summary>
    public static class ConnectorPairing
    {
        /// <summary>
        /// Minimum margin between the best and second-best alignment for that pairing to
        /// count as unambiguous. Below this, two connectors coinciding are treated as
        /// genuinely tied, and no connector is chosen.
        /// </summary>
        public const double DirectionAmbiguityEpsilon = 0.02;

        public static PairingResult SelectAt(IList<ConnectorRef> candidates, Vec3 target,
            Vec3 expectedDirection, double coincidenceTolFeet)
        {
            // Null and empty input are both reported as "nothing to choose", not as an error.
            if (candidates == null || candidates.Count == 0)
                return PairingResult.None("no connectors to choose from");

            var coincident = new List<ConnectorRef>();
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].Origin.DistanceTo(target) <= coincidenceTolFeet)
                    coincident.Add(candidates[i]);
            }

            if (coincident.Count == 0)
                return PairingResult.None("no connector within tolerance of the target point");

            // A lone coincident connector is chosen without checking its direction.
            if (coincident.Count == 1)
                return PairingResult.Chosen(coincident[0].Index, "single coincident connector");

            Vec3 expected = expectedDirection.Normalized(1e-9);
            // With no usable expected direction, several coincident connectors cannot be ranked,
            // so none is chosen.
            if (expected.IsAlmostZero(1e-9))
                return PairingResult.None("multiple coincident connectors and no expected direction to disambiguate");

            int bestIndex = -1;
            int secondIndex = -1;
            double bestAlign = double.NegativeInfinity;
            double secondAlign = double.NegativeInfinity;
            foreach (ConnectorRef c in coincident)
            {
                Vec3 d = c.Direction.Normalized(1e-9);
                double align = d.Dot(expected);
                // Strict comparison keeps the earlier of two equal alignments as best; the margin
                // check below then rejects that tie anyway.
                if (align > bestAlign)
                {
                    secondAlign = bestAlign;
                    secondIndex = bestIndex;
                    bestAlign = align;
                    bestIndex = c.Index;
                }
                else if (align > secondAlign)
                {
                    secondAlign = align;
                    secondIndex = c.Index;
                }
            }

            // The margin is a difference of dot products. Example: best 0.99, second 0.98 gives a
            // margin of 0.01, which is at most 0.02, so no connector is chosen; best 1.0, second
            // -1.0 picks the best.
            if (secondIndex != -1 && bestAlign - secondAlign <= DirectionAmbiguityEpsilon)
                return PairingResult.None("multiple connectors coincide and align equally — refusing to guess");

            return PairingResult.Chosen(bestIndex, "best direction match among coincident connectors");
        }

        /// <summary>Same connector domain, and — when both radii are known &gt; 0 — a matching radius within radiusTolFeet.</summary>
        public static bool Compatible(ConnectorRef a, ConnectorRef b, double radiusTolFeet)
        {
            if (a.Domain != b.Domain) return false;
            // A radius of zero or less on either side counts as unknown and skips the radius
            // check, so only the domain decides.
            if (a.Radius > 0 && b.Radius > 0 && Math.Abs(a.Radius - b.Radius) > radiusTolFeet) return false;
            return true;
        }
    }
}
