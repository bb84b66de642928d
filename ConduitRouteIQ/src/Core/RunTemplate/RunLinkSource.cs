using System.Collections.Generic;
using System.Runtime.Serialization;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// The source record for a run that was picked in (or gathered from) a
    /// linked model: the link identity, the linked element ids, and the link
    /// transform the run's coordinates were converted with. Pure, serializable
    /// record (no Revit API), unit-testable and JSON-safe.
    /// </summary>
    [DataContract]
    public sealed class RunLinkSource
    {
        /// <summary>
        /// Deserialization skips this constructor, so JSON lacking LinkedElementIds leaves the list
        /// null.
        /// </summary>
        public RunLinkSource() { LinkedElementIds = new List<long>(); }

        /// <summary>The link instance's own name, for display.</summary>
        [DataMember(Order = 0)] public string LinkInstanceName { get; set; }

        /// <summary>The linked document's title.</summary>
        [DataMember(Order = 1)] public string LinkedDocumentTitle { get; set; }

        /// <summary>The linked model's path (best available).</summary>
        [DataMember(Order = 2)] public string LinkedDocumentPath { get; set; }

        /// <summary>Link instance ElementId as raw long.</summary>
        [DataMember(Order = 3)] public long LinkInstanceId { get; set; }

        /// <summary>Linked element ids to look the items back up by on re-build.</summary>
        [DataMember(Order = 4)] public List<long> LinkedElementIds { get; set; }

        // ---- The link-transform basis and origin used to convert linked-model
        // coordinates into host-template coordinates, stored flat so this
        // record stays Revit-free and serializes cleanly.

        [DataMember(Order = 5)] public double BasisXX { get; set; }
        [DataMember(Order = 6)] public double BasisXY { get; set; }
        [DataMember(Order = 7)] public double BasisXZ { get; set; }
        [DataMember(Order = 8)] public double BasisYX { get; set; }
        [DataMember(Order = 9)] public double BasisYY { get; set; }
        [DataMember(Order = 10)] public double BasisYZ { get; set; }
        [DataMember(Order = 11)] public double BasisZX { get; set; }
        [DataMember(Order = 12)] public double BasisZY { get; set; }
        [DataMember(Order = 13)] public double BasisZZ { get; set; }
        [DataMember(Order = 14)] public double OriginX { get; set; }
        [DataMember(Order = 15)] public double OriginY { get; set; }
        [DataMember(Order = 16)] public double OriginZ { get; set; }

        /// <summary>Reconstruct the rigid transform this source was captured with.</summary>
        public RigidTransform ToRigidTransform()
        {
            // Each basis vector is three consecutive members: BasisXX, BasisXY, BasisXZ are the X,
            // Y, Z components of BasisX, and likewise for Y, Z and the origin. Keep this order in
            // step with whatever code fills the fields.
            return new RigidTransform(
                new Vec3(BasisXX, BasisXY, BasisXZ),
                new Vec3(BasisYX, BasisYY, BasisYZ),
                new Vec3(BasisZX, BasisZY, BasisZZ),
                new Vec3(OriginX, OriginY, OriginZ));
        }

        /// <summary>
        /// True when the stored transform no longer matches
        /// <paramref name="current"/> within tolerance.
        /// </summary>
        public bool TransformChanged(RigidTransform current, double tol = 1e-6)
        {
            // Origin and each basis vector are compared separately; a difference in any one of
            // them beyond tol counts as changed.
            RigidTransform b = ToRigidTransform();
            return !b.Origin.AlmostEquals(current.Origin, tol)
                || !b.BasisX.AlmostEquals(current.BasisX, tol)
                || !b.BasisY.AlmostEquals(current.BasisY, tol)
                || !b.BasisZ.AlmostEquals(current.BasisZ, tol);
        }
    }
}
