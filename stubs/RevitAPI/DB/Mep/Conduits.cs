// Stand-in for Autodesk Revit's API (RevitAPI.dll): conduits, conduit types and elbow fittings,
// written from the add-in's calls; not Autodesk code.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    /// <summary>A straight MEP element along its location line, with an end connector at each end.</summary>
    public abstract partial class MEPCurve : Element
    {
        internal MEPCurve() { }
        public ConnectorManager ConnectorManager => new ConnectorManager(this);
        public Level ReferenceLevel => _document?.GetElement(_levelId) as Level;
    }

    public partial class Document
    {
        public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A conduit type; its Bend and Union fittings are type parameters holding a FamilySymbol id.</summary>
    public partial class ConduitType : ElementType
    {
        internal ConduitType() { }
    }

    public abstract partial class CableTrayConduitBase : MEPCurve
    {
        internal ElementId _runId = ElementId.InvalidElementId;

        /// <summary>The conduit run (OST_ConduitRun element): from the model file, or the run a new conduit makes and joins.</summary>
        public ElementId RunId => _runId;
    }

    public partial class Conduit : CableTrayConduitBase
    {
        internal Conduit() { }

        /// <summary>
        /// A conduit of the type from start to end on the level, with no size until one is set, in a run of its
        /// own. As in Revit, a conduit on the same line as another one posts a warning (identical instances).
        /// </summary>
        public static Conduit Create(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            var type = document.GetElement(conduitTypeId) as ConduitType
                ?? throw new ArgumentException("The id is not a conduit type.", nameof(conduitTypeId));
            if (!(document.GetElement(levelId) is Level)) throw new ArgumentException("The id is not a level.", nameof(levelId));
            var conduit = new Conduit
            {
                _name = type.Name,
                _category = BuiltInCategory.OST_Conduit,
                _typeId = conduitTypeId,
                _levelId = levelId,
                _location = new LocationCurve(Line.CreateBound(startPoint, endPoint)),
            };
            document.AddNew(conduit);
            conduit._parameters.Add(new Parameter(conduit, "Diameter(Trade Size)", StorageType.Double,
                BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, false, null, null));
            for (int end = 0; end < 2; end++)
                conduit._connectors.Add(new Connector(conduit, end) { _curveEnd = end, _domain = "DomainCableTrayConduit" });
            document.NewRun(conduit);
            var twin = document.AllElements.OfType<Conduit>().FirstOrDefault(c => c != conduit && c.Location is LocationCurve lc && lc.Curve != null &&
                ((lc.Curve.GetEndPoint(0).IsAlmostEqualTo(startPoint, 1e-6) && lc.Curve.GetEndPoint(1).IsAlmostEqualTo(endPoint, 1e-6)) ||
                 (lc.Curve.GetEndPoint(0).IsAlmostEqualTo(endPoint, 1e-6) && lc.Curve.GetEndPoint(1).IsAlmostEqualTo(startPoint, 1e-6))));
            if (twin != null)
                document.PostFailure(FailureSeverity.Warning,
                    "There are identical instances in the same place. This will result in double counting in schedules.", conduit.Id, twin.Id);
            return conduit;
        }

        internal override void ReadModel(JObject data)
        {
            _runId = ModelClasses.Id(Document.Take<long?>(data, "runId"));
        }

        internal override void WriteModel(JObject data)
        {
            if (_runId != ElementId.InvalidElementId) data["runId"] = _runId.Value;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Creation calls of a document (Document.Create).</summary>
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        internal Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }

        /// <summary>
        /// An elbow from the first conduit's type Bend fitting, joining two free conduit ends that meet at
        /// one point. As in Revit the elbow has a bend radius R (the family type's "Bend Radius"; 0 when it has
        /// none) and both conduits are trimmed back from the corner by a leg of R·tan(θ/2) to end at its
        /// connectors, which face the two conduits and are connected to them; its "Angle" is the deflection θ.
        /// Throws, as Revit does, when the elbow cannot be made (also when a conduit is shorter than its leg).
        /// </summary>
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
        {
            MEPCurve a = CheckEnds(connector1, connector2, "elbow");
            XYZ d1 = connector1.CoordinateSystem.BasisZ, d2 = connector2.CoordinateSystem.BasisZ;
            // the deflection: 0 when the second conduit goes straight on, 180° when it doubles back
            double deflection = Math.PI - d1.AngleTo(d2);
            if (deflection < Math.PI / 360 || deflection > Math.PI - Math.PI / 360)
                throw new InvalidOperationException("The conduits are parallel; failed to insert elbow.");
            var bendId = a.GetTypeId() == null ? null : (_doc.GetElement(a.GetTypeId())?.get_Parameter((BuiltInParameter)(-1114110))?.AsElementId());
            var symbol = bendId == null ? null : _doc.GetElement(bendId) as FamilySymbol;
            if (symbol == null) throw new InvalidOperationException("The conduit type has no Bend fitting; failed to insert elbow.");

            double leg = (symbol.LookupParameter("Bend Radius")?.AsDouble() ?? 0) * Math.Tan(deflection / 2);
            foreach (var end in new[] { connector1, connector2 })
                if (((LocationCurve)end.Owner.Location).Curve.Length <= leg + 0.001)
                    throw new InvalidOperationException("A conduit is too short for the elbow; failed to insert elbow.");
            XYZ corner = connector1.Origin;
            Trim(connector1, leg);
            Trim(connector2, leg);
            var fitting = Place(symbol, a, connector1, connector2, corner);
            fitting._parameters.Add(new Parameter(fitting, "Angle", StorageType.Double, BuiltInParameter.INVALID, false, null, deflection));
            return fitting;
        }

        /// <summary>Moves a conduit's end back along the conduit by the leg.</summary>
        private static void Trim(Connector end, double leg)
        {
            var location = (LocationCurve)end.Owner.Location;
            XYZ far = location.Curve.GetEndPoint(1 - end._curveEnd), near = end.Origin - end.CoordinateSystem.BasisZ * leg;
            location.Curve = end._curveEnd == 0 ? Line.CreateBound(near, far) : Line.CreateBound(far, near);
        }

        /// <summary>What every conduit fitting needs: two free ends of two different conduits that meet.</summary>
        private MEPCurve CheckEnds(Connector connector1, Connector connector2, string fitting)
        {
            if (connector1 == null || connector2 == null) throw new ArgumentNullException(connector1 == null ? nameof(connector1) : nameof(connector2));
            _doc.EnsureModifiable();
            if (!(connector1.Owner is MEPCurve a) || !(connector2.Owner is MEPCurve b) || ReferenceEquals(a, b))
                throw new InvalidOperationException("A fitting joins the ends of two different conduits.");
            if (connector1.IsConnected || connector2.IsConnected)
                throw new InvalidOperationException("A connector is already connected.");
            if (connector1.Origin.DistanceTo(connector2.Origin) > 0.001)
                throw new InvalidOperationException("The two connectors do not meet; failed to insert " + fitting + ".");
            return a;
        }

        /// <summary>A fitting of the symbol at the corner (else the ends' meeting point), its connectors at both ends, facing and joined to them.</summary>
        private FamilyInstance Place(FamilySymbol symbol, MEPCurve a, Connector connector1, Connector connector2, XYZ corner = null)
        {
            var fitting = new FamilyInstance
            {
                _name = symbol.Name,
                _category = BuiltInCategory.OST_ConduitFitting,
                _typeId = symbol.Id,
                _levelId = a.LevelId,
                _location = new LocationPoint(corner ?? connector1.Origin, 0),
            };
            _doc.AddNew(fitting);
            var f1 = new Connector(fitting, 1) { _origin = connector1.Origin, _direction = -connector1.CoordinateSystem.BasisZ, _domain = "DomainCableTrayConduit" };
            var f2 = new Connector(fitting, 2) { _origin = connector2.Origin, _direction = -connector2.CoordinateSystem.BasisZ, _domain = "DomainCableTrayConduit" };
            fitting._connectors.Add(f1);
            fitting._connectors.Add(f2);
            f1.ConnectTo(connector1);
            f2.ConnectTo(connector2);
            return fitting;
        }
    }
}
