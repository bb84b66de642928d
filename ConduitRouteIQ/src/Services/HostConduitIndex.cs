/*
 * Collects every conduit instance in a document into a flat list of segments, each holding two
 * endpoint positions, the diameter in feet, the element id and a flag saying whether the tool's
 * run store has a record on it. A failure on one conduit skips only that conduit, while a failure
 * of the whole collection is logged and whatever was gathered so far is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ConduitRouteIQ.Core.RunTemplate;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Snapshot the host's existing conduit segments so new runs and their fittings can be planned
    /// against the already installed conduit.
    /// Read-only; no transaction. Geometry is read from the conduit's own connectors (centerline
    /// endpoints), diameter from the built-in conduit diameter parameter.
    /// </summary>
    public static class HostConduitIndex
    {
        public static List<HostConduitSeg> Build(Document? host)
        {
            var list = new List<HostConduitSeg>();
            // A null document yields an empty list rather than null, so callers can iterate
            // without a check.
            if (host == null) return list;
            try
            {
                foreach (Conduit c in new FilteredElementCollector(host)
                                          .OfClass(typeof(Conduit))
                                          .WhereElementIsNotElementType()
                                          .Cast<Conduit>())
                {
                    try
                    {
                        ConnectorManager? cm = c.ConnectorManager;
                        if (cm == null) continue;
                        XYZ? a = null, b = null;
                        // The first two non-null connectors in enumeration order become Start and
                        // End; a conduit with fewer than two is left out.
                        foreach (Connector conn in cm.Connectors)
                        {
                            if (conn == null) continue;
                            if (a == null) a = conn.Origin;
                            else if (b == null) { b = conn.Origin; break; }
                        }
                        if (a == null || b == null) continue;

                        double dia = 0.0;
                        Parameter? dp = c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                        // Diameter stays 0 when the parameter is absent, so a zero diameter means
                        // "unknown" rather than a measured size.
                        if (dp != null) dia = dp.AsDouble();

                        // CreatedByThisTool is true whenever RunInstanceStore.Read finds data on
                        // the conduit, letting planning tell the tool's own runs from other
                        // conduit.
                        list.Add(new HostConduitSeg {
                            Start = new Vec3(a.X, a.Y, a.Z),
                            End   = new Vec3(b.X, b.Y, b.Z),
                            DiameterFeet = dia,
                            ElementId    = c.Id.Value,
                            CreatedByThisTool = RunInstanceStore.Read(c) != null
                        });
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                RunLogger.Warn("HostConduitIndex.Build failed: " + ex.Message);
            }
            return list;
        }
    }
}
