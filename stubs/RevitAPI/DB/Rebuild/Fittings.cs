// Stand-in for Autodesk Revit's API (RevitAPI.dll): union fittings, element geometry for audits and text notes,
// written from the add-in's calls; not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel
    {
        Fine = 3,
    }

    public enum ElementTypeGroup
    {
        TextNoteType = 0,
    }

    /// <summary>What get_Geometry should return.</summary>
    public partial class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }

    /// <summary>The geometry of an element: the stand-in has solids only for DirectShapes.</summary>
    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A family instance's geometry placed by its transform (the stand-in makes none).</summary>
    public partial class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _geometry;
        internal GeometryInstance(GeometryElement geometry) { _geometry = geometry; }
        public GeometryElement GetInstanceGeometry() => _geometry;
    }

    public partial class Solid
    {
        /// <summary>Cubic feet: each profile loop's area across the extrusion direction times the distance.</summary>
        public double Volume => Loops.Sum(l => Math.Abs(Area(l).DotProduct(Direction))) * Distance;

        private static XYZ Area(XYZ[] loop)
        {
            var sum = XYZ.Zero;
            for (int i = 0; i < loop.Length; i++)
            {
                XYZ a = loop[i], b = loop[(i + 1) % loop.Length];
                sum = sum + new XYZ(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
            }
            return sum * 0.5;
        }
    }

    public partial class Element
    {
        /// <summary>The element's geometry: the solids of a DirectShape; other elements have none in the stand-in.</summary>
        public GeometryElement get_Geometry(Options options) =>
            new GeometryElement(this is DirectShape ds ? ds._shape.Cast<GeometryObject>() : Enumerable.Empty<GeometryObject>());
    }

    public partial class Document
    {
        /// <summary>The first type of the group in the document (text note types: class "TextNoteType"); invalid when there is none.</summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) =>
            AllElements.OfType<TextNoteType>().Select(t => t.Id).FirstOrDefault() ?? ElementId.InvalidElementId;
    }

    public partial class TextNoteType : ElementType
    {
        internal TextNoteType() { }
    }

    /// <summary>A text note placed in a view.</summary>
    public partial class TextNote : Element
    {
        internal TextNote() { }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (!(document.GetElement(viewId) is View)) throw new ArgumentException("viewId is not a view.", nameof(viewId));
            if (!(document.GetElement(typeId) is TextNoteType)) throw new ArgumentException("typeId is not a text note type.", nameof(typeId));
            if (string.IsNullOrEmpty(text)) throw new ArgumentException("The text is empty.", nameof(text));
            var note = new TextNote { _typeId = typeId, _location = new LocationPoint(position, 0) };
            note.ModelExtra["text"] = text;
            note.ModelExtra["ownerViewId"] = viewId.Value;
            document.AddNew(note);
            return note;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>
        /// A union (coupling) from the first conduit's type Union fitting, joining two free conduit ends that
        /// meet at one point and go straight on. Its connectors face the two conduits and are connected to them.
        /// </summary>
        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2)
        {
            MEPCurve a = CheckEnds(connector1, connector2, "union");
            if (connector1.CoordinateSystem.BasisZ.AngleTo(connector2.CoordinateSystem.BasisZ) < Math.PI - Math.PI / 360)
                throw new InvalidOperationException("The conduits are not in line; failed to insert union.");
            var unionId = _doc.GetElement(a.GetTypeId())?.get_Parameter(BuiltInParameter.RBS_CURVETYPE_DEFAULT_UNION_PARAM)?.AsElementId();
            var symbol = unionId == null ? null : _doc.GetElement(unionId) as FamilySymbol;
            if (symbol == null) throw new InvalidOperationException("The conduit type has no Union fitting; failed to insert union.");
            if (!symbol.IsActive) throw new InvalidOperationException("The union's family type is not active.");
            return Place(symbol, a, connector1, connector2);
        }
    }
}
