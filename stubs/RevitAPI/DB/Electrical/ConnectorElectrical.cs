// Stand-in for Autodesk Revit's API (RevitAPI.dll): a connector's domain and electrical system type, written from
// the add-in's calls; not Autodesk code. The connector itself is in DB/Mep; its model-file "domain" is read there.
using System;
using System.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public enum Domain
    {
        DomainUndefined = 0,
        DomainElectrical = 3,
        DomainCableTrayConduit = 4,
    }

    public partial class Connector
    {
        /// <summary>The connector's domain (the model file's "domain"; undefined without one).</summary>
        public Domain Domain => Enum.TryParse(_domain, out Domain d) ? d : Domain.DomainUndefined;

        /// <summary>
        /// For an electrical connector, the type of the circuit it is on (the owner's circuit, or the first
        /// circuit a panel feeds); throws for other domains, as Revit does.
        /// </summary>
        public ElectricalSystemType ElectricalSystemType
        {
            get
            {
                if (Domain != Domain.DomainElectrical) throw new InvalidOperationException("The connector is not in the electrical domain.");
                var mep = (_owner as FamilyInstance)?.MEPModel;
                var system = mep?.GetElectricalSystems().FirstOrDefault() ?? mep?.GetAssignedElectricalSystems().FirstOrDefault();
                return system?.SystemType ?? ElectricalSystemType.UndefinedSystemType;
            }
        }
    }
}
