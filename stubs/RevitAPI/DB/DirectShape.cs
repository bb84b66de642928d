// Stand-in for Autodesk Revit's API (RevitAPI.dll): DirectShape and the solids it is given, written from the add-in's calls;
// not Autodesk code. A DirectShape is saved with its solids under "shape": [{ "extrusion": { "loops", "direction", "distance" } }]
// and with their bounding box as its "bbox".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A closed chain of curves, each starting where the one before ends.</summary>
    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();

        public CurveLoop() { }

        public void Append(Curve curve)
        {
            if (curve == null) throw new ArgumentNullException(nameof(curve));
            if (_curves.Count > 0 && !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-6))
                throw new ArgumentException("The curve does not start where the loop ends.", nameof(curve));
            _curves.Add(curve);
        }

        public bool IsOpen() => _curves.Count == 0 || !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), 1e-6);

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A solid; the stand-in makes only straight extrusions of closed planar loops.</summary>
    public partial class Solid : GeometryObject
    {
        /// <summary>The profile loops as their vertices (the start point of each curve).</summary>
        internal readonly IList<XYZ[]> Loops;
        internal readonly XYZ Direction;
        internal readonly double Distance;

        internal Solid(IList<XYZ[]> loops, XYZ direction, double distance)
        {
            Loops = loops; Direction = direction; Distance = distance;
        }

        /// <summary>Stand-in only: the box around the profile and its copy moved along the extrusion.</summary>
        internal void GetBounds(out XYZ min, out XYZ max)
        {
            var pts = Loops.SelectMany(l => l).SelectMany(p => new[] { p, p + Direction * Distance }).ToList();
            min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
            max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
        }
    }

    public static partial class GeometryCreationUtilities
    {
        /// <summary>Extrudes closed loops along a direction; throws as Revit does for open loops or a non-positive distance.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops == null || profileLoops.Count == 0) throw new ArgumentException("No profile loops.", nameof(profileLoops));
            if (extrusionDist <= 0) throw new ArgumentException("The extrusion distance must be positive.", nameof(extrusionDist));
            if (extrusionDir == null || extrusionDir.GetLength() < 1e-9) throw new ArgumentException("The extrusion direction is zero.", nameof(extrusionDir));
            if (profileLoops.Any(l => l == null || l.IsOpen() || l.Count() < 2))
                throw new ArgumentException("A profile loop is not closed.", nameof(profileLoops));
            return new Solid(profileLoops.Select(l => l.Select(c => c.GetEndPoint(0)).ToArray()).ToList(), extrusionDir.Normalize(), extrusionDist);
        }
    }

    /// <summary>An element whose geometry the add-in gives directly.</summary>
    public partial class DirectShape : Element
    {
        internal List<Solid> _shape = new List<Solid>();

        internal DirectShape() { }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (categoryId == null || !Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value) || categoryId == ElementId.InvalidElementId)
                throw new ArgumentException("Not a category a DirectShape may take.", nameof(categoryId));
            return document.AddNew(new DirectShape { _category = (BuiltInCategory)(int)categoryId.Value });
        }

        /// <summary>Replaces the shape. The stand-in takes the solids it can make (extrusions).</summary>
        public void SetShape(IList<GeometryObject> shape)
        {
            if (shape == null) throw new ArgumentNullException(nameof(shape));
            _document?.EnsureModifiable();
            var solids = shape.OfType<Solid>().ToList();
            if (solids.Count + TakeCurves(shape) != shape.Count) throw new ArgumentException("The stand-in's DirectShape takes only solids and curves.", nameof(shape));
            _shape = solids;
            UpdateBox();
        }

        private void UpdateBox()
        {
            _boxMin = _boxMax = null;
            foreach (var s in _shape)
            {
                s.GetBounds(out var min, out var max);
                _boxMin = _boxMin == null ? min : new XYZ(Math.Min(_boxMin.X, min.X), Math.Min(_boxMin.Y, min.Y), Math.Min(_boxMin.Z, min.Z));
                _boxMax = _boxMax == null ? max : new XYZ(Math.Max(_boxMax.X, max.X), Math.Max(_boxMax.Y, max.Y), Math.Max(_boxMax.Z, max.Z));
            }
        }

        internal override void ReadModel(JObject data)
        {
            var shape = data["shape"] as JArray;
            data.Remove("shape");
            if (shape == null) return;
            foreach (JObject g in shape)
            {
                var ex = (JObject)g["extrusion"];
                var loops = ((JArray)ex["loops"]).Select(l => ((JArray)l).Select(ModelClasses.Xyz).ToArray()).ToList();
                _shape.Add(new Solid(loops, ModelClasses.Xyz(ex["direction"]), (double)ex["distance"]));
            }
        }

        internal override void WriteModel(JObject data)
        {
            if (_shape.Count == 0) return;
            data["shape"] = new JArray(_shape.Select(s => new JObject
            {
                ["extrusion"] = new JObject
                {
                    ["loops"] = new JArray(s.Loops.Select(l => new JArray(l.Select(ModelClasses.Token)))),
                    ["direction"] = ModelClasses.Token(s.Direction),
                    ["distance"] = s.Distance,
                },
            }));
        }
    }
}
