using System;
using System.IO;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Core.ZoneRouting;
using Xunit;

namespace ConduitRouteIQ.Tests.RunTemplate
{
    /// <summary>Builds templates the way the recorder does: world-space segments and fittings
    /// handed to <see cref="RunTemplateBuilder.Build"/>.</summary>
    internal static class RecordedRun
    {
        /// <summary>
        /// The anchor is off the origin so that tests can tell recorded positions apart from placed
        /// ones.
        /// </summary>
        public static readonly Vec3 Anchor = new Vec3(100, 200, 10);
        /// <summary>
        /// 3/4" in feet: 0.0625.
        /// </summary>
        public const double Diameter = 0.75 / 12.0;

        /// <summary>An L run recorded at <see cref="Anchor"/>: leg A along +X, a 90° elbow, leg B along +Y.</summary>
        public static ConduitRunTemplate L(double legA = 10.0, double legB = 5.0, string name = "L run")
            => Chain(name, new Vec3(legA, 0, 0), new Vec3(0, legB, 0));

        /// <summary>A chain of straight legs joined end to end, an elbow recorded at each joint
        /// (angle left for the builder to derive, as the recorder does when it has none).</summary>
        public static ConduitRunTemplate Chain(string name, params Vec3[] legs) => Trimmed(name, 0, legs);

        /// <summary>The chain as Revit draws it: each conduit stops <paramref name="elbowLeg"/> short of the
        /// corner its elbow turns at.</summary>
        public static ConduitRunTemplate Trimmed(string name, double elbowLeg, params Vec3[] legs)
        {
            var input = new RunRecordingInput
            {
                TemplateId = Guid.NewGuid().ToString("D"),
                Name = name,
                CreatedUtc = "2025-01-01T00:00:00Z",
                ConduitTypeName = "EMT",
                DiameterFeet = Diameter,
                LevelName = "L1",
                HasSourceConfig = true,
            };
            var at = Anchor;
            for (int i = 0; i < legs.Length; i++)
            {
                // This is the leg's direction scaled to the elbow takeoff. With elbowLeg 0 it is
                // zero, and the chain stays joined at every corner.
                var leg = legs[i].Normalized() * elbowLeg;
                // The first segment starts at the anchor, and later ones start elbowLeg past their
                // corner. All but the last stop elbowLeg short of the next corner. Example:
                // elbowLeg 0.5 on (10,0,0),(0,5,0) gives 0→(9.5,0,0) and (10,0.5,0)→(10,5,0).
                input.Segments.Add(new RecordedSegmentInput { StartWorld = i > 0 ? at + leg : at,
                    EndWorld = at + legs[i] - (i + 1 < legs.Length ? leg : Vec3.Zero), ElementId = 1000 + i });
                at += legs[i];
                // One elbow joins segment i-1 to i, none comes before the first segment, and no
                // bend angle is set.
                if (i > 0)
                    input.Fittings.Add(new RecordedFittingInput
                    {
                        Kind = FittingKind.Elbow, FromSegmentIndex = i - 1, ToSegmentIndex = i,
                        FamilyName = "EMT Elbow", TypeName = "Standard", ElementId = 2000 + i,
                    });
            }
            return RunTemplateBuilder.Build(input);
        }

        /// <summary>
        /// The tolerance is a straight-line distance in feet.
        /// </summary>
        public static void Near(Vec3 expected, Vec3 actual, double tol = 1e-6)
            => Assert.True(expected.DistanceTo(actual) <= tol, "expected " + expected + " but was " + actual);
    }

    /// <summary>A throw-away library folder.</summary>
    internal sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "criq-rt-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Deletes recursively; does nothing if the test never created the folder.
            if (Directory.Exists(Path)) Directory.Delete(Path, true);
        }
    }
}
