// Stand-in for Autodesk Revit's API (RevitAPI.dll): MEP connectors, written from the add-in's calls; not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType
    {
        End = 1,
    }

    /// <summary>
    /// A connection point of an element. On an element with a location line (a conduit) the connector
    /// sits on one end of the line and follows it: moving the line's end moves the connector. Elsewhere
    /// (fittings) it keeps its own origin and direction. Directions point out of the element.
    /// </summary>
    public partial class Connector : IModelState
    {
        internal Element _owner;
        internal int _id;
        /// <summary>0 or 1: the end of the owner's location line this connector sits on; -1 for a free-standing one.</summary>
        internal int _curveEnd = -1;
        internal XYZ _origin, _direction;
        internal string _domain = "";
        /// <summary>What it is joined to: (element id, connector id) pairs.</summary>
        internal readonly List<ConnectorRef> _refs = new List<ConnectorRef>();
        /// <summary>Stand-in only: model-file fields no code reads yet (kept for saving).</summary>
        [NotRolledBack] internal JObject _extra = new JObject();

        internal Connector(Element owner, int id) { _owner = owner; _id = id; }

        public Element Owner => _owner;
        public ConnectorType ConnectorType => ConnectorType.End;

        public XYZ Origin
        {
            get
            {
                var line = (_owner?.Location as LocationCurve)?.Curve;
                return _curveEnd >= 0 && line != null ? line.GetEndPoint(_curveEnd) : _origin;
            }
        }

        /// <summary>Origin, and BasisZ pointing out of the element.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                var z = _direction;
                var line = (_owner?.Location as LocationCurve)?.Curve;
                if (_curveEnd >= 0 && line != null)
                    z = (line.GetEndPoint(_curveEnd) - line.GetEndPoint(1 - _curveEnd)).Normalize();
                var t = Transform.Identity;
                t.Origin = Origin;
                t.BasisZ = z ?? XYZ.BasisZ;
                return t;
            }
        }

        public bool IsConnected => _refs.Any(r => r.Resolve(_owner?.Document) != null);

        /// <summary>The connectors this one is joined to.</summary>
        public ConnectorSet AllRefs => new ConnectorSet(_refs.Select(r => r.Resolve(_owner?.Document)).Where(c => c != null));

        public void ConnectTo(Connector connector)
        {
            if (connector == null) throw new ArgumentNullException(nameof(connector));
            _owner?.Document?.EnsureModifiable();
            if (ReferenceEquals(connector, this) || ReferenceEquals(connector._owner, _owner))
                throw new InvalidOperationException("A connector cannot be connected to its own element.");
            if (!_refs.Any(r => r.Matches(connector))) _refs.Add(new ConnectorRef(connector));
            if (!connector._refs.Any(r => r.Matches(this))) connector._refs.Add(new ConnectorRef(this));
            _owner?.Document?.JoinRuns(_owner, connector._owner);
        }

        // ---- stand-in internals -------------------------------------------------------------

        internal JObject ToModel()
        {
            var o = new JObject { ["id"] = _id, ["origin"] = ModelClasses.Token(Origin), ["direction"] = ModelClasses.Token(CoordinateSystem.BasisZ) };
            if (_domain != "") o["domain"] = _domain;
            if (_refs.Count > 0) o["connectedTo"] = new JArray(_refs.Select(r => new JArray(r.ElementId, r.ConnectorId)));
            foreach (var p in _extra.Properties()) if (o[p.Name] == null) o[p.Name] = p.Value.DeepClone();
            return o;
        }

        internal static Connector FromModel(Element owner, JObject data)
        {
            data = (JObject)data.DeepClone();
            var c = new Connector(owner, Document.Take<int?>(data, "id") ?? 0);
            c._origin = ModelClasses.Xyz(data["origin"]);
            c._direction = data["direction"] != null ? ModelClasses.Xyz(data["direction"]).Normalize() : XYZ.BasisZ;
            data.Remove("origin"); data.Remove("direction");
            c._domain = Document.Take<string>(data, "domain") ?? "";
            var links = data["connectedTo"] as JArray;
            data.Remove("connectedTo");
            if (links != null) foreach (JArray l in links) c._refs.Add(new ConnectorRef((long)l[0], (int)l[1]));
            var line = (owner.Location as LocationCurve)?.Curve;
            if (line != null)
                c._curveEnd = c._origin.DistanceTo(line.GetEndPoint(0)) <= c._origin.DistanceTo(line.GetEndPoint(1)) ? 0 : 1;
            c._extra = data;
            return c;
        }
    }

    /// <summary>Stand-in only: a link to a connector of another element (resolved through the document, so it survives roll-back).</summary>
    internal sealed class ConnectorRef
    {
        internal readonly long ElementId;
        internal readonly int ConnectorId;
        internal ConnectorRef(long elementId, int connectorId) { ElementId = elementId; ConnectorId = connectorId; }
        internal ConnectorRef(Connector c) : this(c._owner.Id.Value, c._id) { }
        internal bool Matches(Connector c) => c._owner.Id.Value == ElementId && c._id == ConnectorId;
        internal Connector Resolve(Document doc) =>
            doc?.GetElement(new ElementId(ElementId))?._connectors.FirstOrDefault(c => c._id == ConnectorId);
    }

    public partial class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> _items;
        internal ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ConnectorManager
    {
        private readonly Element _owner;
        internal ConnectorManager(Element owner) { _owner = owner; }
        public ConnectorSet Connectors => new ConnectorSet(_owner._connectors);
    }

    /// <summary>The MEP side of a family instance (fittings, equipment, devices).</summary>
    public partial class MEPModel
    {
        private readonly FamilyInstance _owner;
        internal MEPModel(FamilyInstance owner) { _owner = owner; }
        public ConnectorManager ConnectorManager => new ConnectorManager(_owner);
    }

    public partial class FamilyInstance
    {
        /// <summary>Null for a family without connectors, as for non-MEP families in Revit.</summary>
        public MEPModel MEPModel => _connectors.Count > 0 ? new MEPModel(this) : null;
    }

    public partial class Element
    {
        /// <summary>Connectors from the model file's "connectors" or made by creation calls.</summary>
        internal readonly List<Connector> _connectors = new List<Connector>();

        /// <summary>Stand-in only: reads the model file's "connectors".</summary>
        internal void ReadConnectors(JObject data)
        {
            var list = data["connectors"] as JArray;
            data.Remove("connectors");
            if (list != null) foreach (JObject c in list) _connectors.Add(Connector.FromModel(this, c));
        }

        /// <summary>Stand-in only: writes the connectors to the model-file record.</summary>
        internal void WriteConnectors(JObject o)
        {
            if (_connectors.Count > 0) o["connectors"] = new JArray(_connectors.Select(c => c.ToModel()));
        }
    }
}
