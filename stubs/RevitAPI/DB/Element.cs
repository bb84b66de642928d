// Stand-in for Autodesk Revit's API (RevitAPI.dll), written from the add-in's calls; not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Any object in a document. Elements are made by the document (model file or creation calls).</summary>
    public partial class Element : IModelState
    {
        internal Document _document;
        internal ElementId _id = ElementId.InvalidElementId;
        internal string _uniqueId;
        internal string _name = "";
        internal BuiltInCategory _category = BuiltInCategory.INVALID;
        internal ElementId _typeId = ElementId.InvalidElementId;
        internal ElementId _levelId = ElementId.InvalidElementId;
        internal Location _location;
        internal readonly List<Parameter> _parameters = new List<Parameter>();
        /// <summary>An explicit bounding box from the model file; relative to the location point if there is one.</summary>
        internal XYZ _boxMin, _boxMax;

        /// <summary>Stand-in only: the class name the model file gave (kept for saving).</summary>
        [NotRolledBack] internal string ModelClass;
        /// <summary>Stand-in only: model-file fields no class has read yet (kept for saving).</summary>
        [NotRolledBack] internal JObject ModelExtra = new JObject();

        internal Element() { }

        public ElementId Id => _id;
        public string UniqueId => _uniqueId;
        public Document Document => _document;

        public virtual string Name
        {
            get => _name;
            set { _document?.EnsureModifiable(); _name = value ?? ""; }
        }

        public Category Category => _category == BuiltInCategory.INVALID ? null : _document?.GetCategory(_category);
        public Location Location => _location;
        public ElementId LevelId => _levelId;

        public ElementId GetTypeId() => _typeId;

        /// <summary>The model-file box, else the box around the location; null for types and unplaced elements.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (this is ElementType) return null;
            var point = (_location as LocationPoint)?.Point;
            if (_boxMin != null)
            {
                var shift = point ?? XYZ.Zero;
                return new BoundingBoxXYZ { Min = _boxMin + shift, Max = _boxMax + shift };
            }
            if (_location is LocationCurve lc && lc.Curve != null)
            {
                XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                return new BoundingBoxXYZ
                {
                    Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                    Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)),
                };
            }
            if (point != null) return new BoundingBoxXYZ { Min = point, Max = point };
            return null;
        }

        public Parameter get_Parameter(BuiltInParameter parameter)
        {
            if (parameter == BuiltInParameter.INVALID) return null;
            return _parameters.FirstOrDefault(p => p.BuiltIn == parameter);
        }

        public Parameter get_Parameter(Guid guid) => _parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);

        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

        public ParameterSet Parameters => new ParameterSet(_parameters);

        public override string ToString() => GetType().Name + " " + _id + " " + _name;

        /// <summary>Every placed model element has Comments and Mark, as in Revit.</summary>
        internal void AddStandardParameters()
        {
            if (this is ElementType || _category == BuiltInCategory.INVALID ||
                _category == BuiltInCategory.OST_Levels || _category == BuiltInCategory.OST_Views) return;
            if (get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) == null)
                _parameters.Add(new Parameter(this, "Comments", StorageType.String, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, false, null, null));
            if (get_Parameter(BuiltInParameter.ALL_MODEL_MARK) == null)
                _parameters.Add(new Parameter(this, "Mark", StorageType.String, BuiltInParameter.ALL_MODEL_MARK, false, null, null));
        }
    }

    /// <summary>A type (family type or system type) that instances point to.</summary>
    public partial class ElementType : Element
    {
        internal string _familyName = "";
        internal ElementType() { }
        public virtual string FamilyName => _familyName;
    }

    public partial class Family : Element
    {
        internal Family() { }
    }

    public partial class FamilySymbol : ElementType
    {
        internal ElementId _familyId = ElementId.InvalidElementId;
        internal bool _isActive = true;
        internal FamilySymbol() { }
        public Family Family => _document?.GetElement(_familyId) as Family;
        public bool IsActive => _isActive;

        public void Activate()
        {
            if (_isActive) return;
            _document?.EnsureModifiable();
            _isActive = true;
        }
        public override string FamilyName => Family?.Name ?? _familyName;
    }

    public partial class FamilyInstance : Element
    {
        internal FamilyInstance() { }
        public FamilySymbol Symbol => _document?.GetElement(_typeId) as FamilySymbol;
    }

    public partial class Level : Element
    {
        internal double _elevation;
        internal Level() { }
        /// <summary>Feet.</summary>
        public double Elevation => _elevation;
    }

    public partial class View : Element
    {
        internal bool _isTemplate;
        internal View() { }
        public bool IsTemplate => _isTemplate;
    }

    /// <summary>A set of elements (e.g. the elements an external command reports as the cause of a failure).</summary>
    public partial class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> _items = new List<Element>();
        public ElementSet() { }
        public int Size => _items.Count;
        public bool Insert(Element element)
        {
            if (element == null || _items.Contains(element)) return false;
            _items.Add(element);
            return true;
        }
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>What a pick returns: the picked element's id.</summary>
    public partial class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
    }
}
