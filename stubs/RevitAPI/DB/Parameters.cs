// Stand-in for Autodesk Revit's API (RevitAPI.dll), written from the add-in's calls; not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The built-in parameters the add-in names, with Revit's numbers. "checked": the number is given by
    /// the add-in's own code or its brief; "not checked": a best guess that no source here could confirm;
    /// unmarked: Revit's number as known. The add-in also casts raw numbers (e.g. -1140104), and a model
    /// file may give any number.
    /// </summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,       // checked
        ALL_MODEL_MARK = -1001203,
        RBS_CONDUIT_DIAMETER_PARAM = -1140111,        // checked
        RBS_ELEC_PANEL_NAME = -1140078,               // checked
        RBS_CURVETYPE_DEFAULT_UNION_PARAM = -1114131, // checked
        CURVE_ELEM_LENGTH = -1004005,
        PHASE_CREATED = -1012100,                     // number not checked against Revit
        PHASE_DEMOLISHED = -1012101,                  // checked
        CONDUIT_SIZE = -1140114,                      // number not checked against Revit
        RBS_CURVE_LENGTH_PARAM = -1140106,            // number not checked against Revit
        FAMILY_CONTENT_PART_TYPE = -1002416,          // number not checked against Revit
        FABRICATION_PART_LENGTH = -1140953,           // number not checked against Revit
        ROOM_NUMBER = -1006901,                       // number not checked against Revit
        ROOM_LOWER_OFFSET = -1006916,                 // number not checked against Revit
        ROOM_UPPER_OFFSET = -1006917,                 // number not checked against Revit
    }

    public enum StorageType
    {
        None = 0,
        Integer = 1,
        Double = 2,
        String = 3,
        ElementId = 4,
    }

    public partial class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>The definition of a parameter that lives in the document (built-in or project parameter).</summary>
    public partial class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, BuiltInParameter builtIn, ElementId id) : base(name)
        {
            BuiltInParameter = builtIn;
            Id = builtIn != BuiltInParameter.INVALID ? new ElementId(builtIn) : id ?? ElementId.InvalidElementId;
        }

        public BuiltInParameter BuiltInParameter { get; }
        /// <summary>The built-in parameter's number, else the id of the parameter's definition element.</summary>
        public ElementId Id { get; }
    }

    /// <summary>One value on one element. Values of type Double are in Revit's internal units (feet, radians).</summary>
    public partial class Parameter : IModelState
    {
        private readonly Element _element;
        private object _value;   // string, int, double, ElementId, or null (no value)

        internal Parameter(Element element, string name, StorageType storageType, BuiltInParameter builtIn,
            bool isReadOnly, Guid? guid, object value, ElementId definitionId = null)
        {
            _element = element;
            Definition = new InternalDefinition(name, builtIn, definitionId);
            StorageType = storageType;
            IsReadOnly = isReadOnly;
            if (guid.HasValue) { IsShared = true; GUID = guid.Value; }
            _value = value;
        }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        public bool IsShared { get; }
        /// <summary>Revit throws for a parameter that is not shared; so does this.</summary>
        public Guid GUID
        {
            get { if (!IsShared) throw new InvalidOperationException("The parameter is not a shared parameter."); return _guid; }
            private set { _guid = value; }
        }
        private Guid _guid;
        public bool HasValue => _value != null;

        internal BuiltInParameter BuiltIn => ((InternalDefinition)Definition).BuiltInParameter;
        internal object RawValue => _value;

        public string AsString() => StorageType == StorageType.String ? (string)_value : null;
        public int AsInteger() => StorageType == StorageType.Integer && _value != null ? (int)_value : 0;
        public double AsDouble() => StorageType == StorageType.Double && _value != null ? (double)_value : 0.0;
        public ElementId AsElementId() =>
            StorageType == StorageType.ElementId ? (ElementId)_value ?? ElementId.InvalidElementId : ElementId.InvalidElementId;

        /// <summary>The value as text (numbers in internal units, an id as the named element's name).</summary>
        public string AsValueString()
        {
            if (_value == null) return null;
            switch (StorageType)
            {
                case StorageType.String: return (string)_value;
                case StorageType.Integer: return ((int)_value).ToString(CultureInfo.InvariantCulture);
                // This gives internal units with up to three decimals. Revit formats by the
                // document's display units instead.
                case StorageType.Double: return ((double)_value).ToString("0.###", CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var target = _element?.Document?.GetElement((ElementId)_value);
                    return target != null ? target.Name : null;
                default: return null;
            }
        }

        public bool Set(string value) => SetValue(StorageType.String, value);
        public bool Set(int value) => SetValue(StorageType.Integer, value);
        public bool Set(double value) => SetValue(StorageType.Double, value);
        public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);

        private bool SetValue(StorageType kind, object value)
        {
            if (IsReadOnly) throw new InvalidOperationException("The parameter '" + Definition.Name + "' is read-only.");
            _element?.Document?.EnsureModifiable();
            if (kind != StorageType) return false;
            _value = value;
            return true;
        }
    }

    /// <summary>The parameters of one element.</summary>
    public partial class ParameterSet : IEnumerable<Parameter>
    {
        /// <summary>
        /// Only enumeration is offered here. Revit's ParameterSet also has Size, IsEmpty and
        /// Contains.
        /// </summary>
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = new List<Parameter>(items); }
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
