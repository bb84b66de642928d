using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate;

/// <summary>
/// Placement context for rebuilding a recorded run: how the insertion point is chosen (picked
/// point, original position, or an offset from it), plus a whole-run mirror (negate Y), rotation
/// about Z, reversal and optional type/diameter overrides. BatchMode = WholeBatch moves a selected
/// batch as a rigid whole about <see cref="BatchAnchorWorld"/>; otherwise each run is placed on its own.
/// </summary>
public sealed class RunPlacementContext
{
    public PlacementMode Mode = PlacementMode.PickStartPoint;          // how the insertion base point is chosen
    public BatchTransformMode BatchMode = BatchTransformMode.WholeBatch; 
    public Vec3 BatchAnchorWorld = Vec3.Zero;
    public Vec3 PickedPoint = Vec3.Zero;      // for pick modes; with WholeBatch, the batch anchor
                                              // is moved to this point.
    public double RotationDeg = 0;            // whole-run turn about Z, positive = counter-clockwise
    public bool Mirror = false;               // whole-run mirror (negate Y); applied before rotation
    public bool Reverse = false;              // build reversed at placement
    public Vec3 Offset = Vec3.Zero;           // added to the original anchor in OffsetFromOriginal mode
    public string OverrideConduitTypeName;
    public double OverrideDiameterFeet = 0;
}

/// <summary>
/// Pure policy that turns a <see cref="RunPlacementContext"/> into a concrete <see cref="RunRebuildOptions"/>.
/// A run's offset from the batch anchor, Δ = AnchorWorld − BatchAnchorWorld, is mirrored and rotated
/// in WholeBatch mode and added to the mode's base point; otherwise the run is placed at its original
/// anchor, the anchor plus offset, or the picked point plus Δ. No Revit API.
/// </summary>
public static class RunPlacement
{
    /// <summary>True when the original global pick point is available (was recorded).</summary>
    public static bool SupportsOriginalXyz(ConduitRunTemplate t) => t?.HasAnchorWorld == true;

    public static RunRebuildOptions ComputeOptions(ConduitRunTemplate t, RunPlacementContext c)
    {
        // A null context takes the defaults: PickStartPoint, WholeBatch, every point zero and no
        // rotation.
        if (c == null) c = new RunPlacementContext();

        var opts = new RunRebuildOptions
        {
            RotationDeg = c.RotationDeg,
            Mirror = c.Mirror,
            Reverse = c.Reverse,
            Anchor = InsertionAnchor.OriginalStart,
            OverrideConduitTypeName = c.OverrideConduitTypeName,
            OverrideDiameterFeet = c.OverrideDiameterFeet,
        };

        // The recorded anchor and this run's offset from the batch anchor.
        Vec3 originalAnchor = t?.AnchorWorld ?? Vec3.Zero;
        // Example: anchor (10,5,0) and batch anchor (8,2,0) give delta (2,3,0). With no template
        // the anchor is zero.
        Vec3 delta = originalAnchor - c.BatchAnchorWorld;

        if (c.BatchMode == BatchTransformMode.WholeBatch)
        {
            // Rigid whole-batch move: mirror/rotate the offset from the batch anchor and add it to
            // the mode's base point.
            Vec3 moved = ApplyMirrorRot(delta, c.Mirror, c.RotationDeg);
            // Example: delta (2,3,0) mirrored becomes (2,-3,0), and a 90° counter-clockwise turn
            // then gives (3,2,0), which is added to this base.
            Vec3 modeBase = c.Mode switch
            {
                PlacementMode.OriginalXyz => c.BatchAnchorWorld,
                PlacementMode.OffsetFromOriginal => c.BatchAnchorWorld + c.Offset,
                _ => c.PickedPoint
            };

            opts.InsertionWorld = modeBase + moved;
            return opts;
        }

        // Single run: original anchor, anchor plus offset, or picked point plus the batch offset.
        switch (c.Mode)
        {
            case PlacementMode.OriginalXyz: opts.InsertionWorld = originalAnchor; break;
            case PlacementMode.OffsetFromOriginal: opts.InsertionWorld = originalAnchor + c.Offset; break;
            // In this branch delta is neither mirrored nor rotated. A run whose anchor equals
            // BatchAnchorWorld lands exactly on the picked point.
            default: opts.InsertionWorld = c.PickedPoint + delta; break;
        }

        return opts;
    }

    /// <summary>Mirror across the XZ plane (negate Y) when requested, then rotate about Z.</summary>
    private static Vec3 ApplyMirrorRot(Vec3 d, bool mirror, double deg)
    {
        // Mirroring must come before rotation. For (0,1,0) at 90°, mirror-then-rotate gives
        // (1,0,0), while rotate-then-mirror gives (-1,0,0).
        if (mirror) d = new Vec3(d.X, -d.Y, d.Z);
        return VecMath.RotateAboutZ(d, deg);
    }
}
