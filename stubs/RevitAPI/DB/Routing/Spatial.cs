// Stand-in for Autodesk Revit's API (RevitAPI.dll): rooms and spaces (spatial elements) and their boundaries,
// written from the add-in's calls (Route Conduit, Route Through Zones); not Autodesk code.
// Model file: a "Room" or "Space" element with "boundary": loops of points (feet), the first the outer one;
// its level is "levelId", its height the ROOM_LOWER_OFFSET / ROOM_UPPER_OFFSET parameters above that level.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A room or a space: an area on a level bounded by loops of boundary segments.</summary>
    public abstract partial class SpatialElement : Element
    {
        internal SpatialElement() { }

        /// <summary>The boundary loops from the model file (plan points at the level).</summary>
        internal List<List<XYZ>> Loops =>
            (ModelExtra["boundary"] as JArray)?.Select(loop => ((JArray)loop).Select(ModelClasses.Xyz).ToList()).ToList()
            ?? new List<List<XYZ>>();

        /// <summary>Square feet: the outer loop's area less the others'.</summary>
        public double Area
        {
            get
            {
                var loops = Loops;
                if (loops.Count == 0) return 0.0;
                double outer = Math.Abs(SignedArea(loops[0]));
                return outer - loops.Skip(1).Sum(l => Math.Abs(SignedArea(l)));
            }
        }

        /// <summary>One list of segments per loop; empty for an unplaced or unbounded element.</summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            var result = new List<IList<BoundarySegment>>();
            foreach (var loop in Loops)
            {
                var segs = new List<BoundarySegment>();
                for (int i = 0; i < loop.Count; i++)
                {
                    XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                    if (a.DistanceTo(b) > 1e-9) segs.Add(new BoundarySegment(Line.CreateBound(a, b)));
                }
                result.Add(segs);
            }
            return result;
        }

        /// <summary>Inside the outer loop and outside the others in plan, between the bottom and top heights.</summary>
        internal bool Contains(XYZ point)
        {
            var loops = Loops;
            if (point == null || loops.Count == 0 || Location == null) return false;
            double levelZ = (_document?.GetElement(_levelId) as Level)?.Elevation ?? 0.0;
            double bottom = levelZ + (get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0.0);
            double top = levelZ + (get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)?.AsDouble() ?? 0.0);
            if (top <= bottom || point.Z < bottom || point.Z > top) return false;
            if (!InPlan(loops[0], point)) return false;
            return !loops.Skip(1).Any(l => InPlan(l, point));
        }

        private static bool InPlan(List<XYZ> loop, XYZ p)
        {
            bool inside = false;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                XYZ a = loop[i], b = loop[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }

        private static double SignedArea(List<XYZ> loop)
        {
            double s = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s / 2;
        }
    }

    public enum SpatialElementBoundaryLocation
    {
        Finish = 0,
    }

    public partial class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
    }

    /// <summary>One straight piece of a room's boundary.</summary>
    public partial class BoundarySegment
    {
        private readonly Curve _curve;
        internal BoundarySegment(Curve curve) { _curve = curve; }
        public Curve GetCurve() => _curve;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        internal Room() { }

        public bool IsPointInRoom(XYZ point) => Contains(point);
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space : SpatialElement
    {
        internal Space() { }
    }
}
