namespace ConduitRouteIQ.Core.ZoneRouting
{
    /// <summary>
    /// Orthonormal rigid transform (rotation + translation), no scale. Used to carry zone-local waypoint
    /// geometry (canonical frame) into the placed zone's world frame.
    /// </summary>
    public struct RigidTransform
    {
        /// <summary>Columns are the transformed basis vectors.</summary>
        public readonly Vec3 BasisX;
        public readonly Vec3 BasisY;
        public readonly Vec3 BasisZ;
        public readonly Vec3 Origin;

        /// <summary>
        /// Basis vectors are stored exactly as given. Nothing here checks orthonormality, so scaled
        /// or sheared bases pass straight through OfPoint and OfVector.
        /// </summary>
        public RigidTransform(Vec3 basisX, Vec3 basisY, Vec3 basisZ, Vec3 origin)
        {
            BasisX = basisX;
            BasisY = basisY;
            BasisZ = basisZ;
            Origin = origin;
        }

        public static RigidTransform Identity => new RigidTransform(
            new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1), Vec3.Zero);

        /// <summary>Transform a point: R·p + origin.</summary>
        public Vec3 OfPoint(Vec3 p) =>
            Origin + BasisX * p.X + BasisY * p.Y + BasisZ * p.Z;

        /// <summary>Transform a vector (ignores origin): R·v.</summary>
        public Vec3 OfVector(Vec3 v) =>
            BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    }
}
