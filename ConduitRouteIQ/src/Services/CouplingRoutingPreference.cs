using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Sets the Union (coupling) fitting of a conduit type so Revit inserts a real coupling body, and restores
    /// the type's original Union afterwards. Every write is verified by reading the value back.
    ///
    /// The Union state is per run, never a persisted switch: the value is saved before a coupling build and
    /// restored exactly after it. Nothing here edits the add-in's config.
    /// </summary>
    public static class CouplingRoutingPreference
    {
        /// <summary>
        /// Capture the type's original Union element id before any coupling build, for an exact restore.
        /// Returns <see cref="UnionRuleBackup.Captured"/> false — making <see cref="Restore"/> a no-op — when
        /// there is no type or it has no Union parameter.
        /// </summary>
        public static UnionRuleBackup Save(ConduitType? type)
        {
            // The backup is created outside the try so that a missing parameter and an exception
            // both return Captured false, which turns Restore into a no-op.
            var backup = new UnionRuleBackup();
            try
            {
                Parameter? p = UnionParam(type);
                if (p == null)
                {
                    RunLogger.Warn("Save union failed: the conduit type has no Union parameter.");
                    return backup;
                }
                // A null id is stored as InvalidElementId. The backup therefore always holds a
                // non-null id that Restore can hand to Set and compare by Value.
                backup.OriginalUnionId    = p.AsElementId() ?? ElementId.InvalidElementId;
                // type cannot be null here, because UnionParam returns null for a null type and
                // that case returned above.
                backup.OriginalDescription = DescribeSymbol(type!.Document, backup.OriginalUnionId);
                // Captured is set last, so an exception from the reads above leaves the backup
                // uncaptured.
                backup.Captured            = true;
            }
            catch (Exception ex)
            {
                RunLogger.Warn("Save union failed: " + ex.Message);
            }
            return backup;
        }

        /// <summary>
        /// Point the type's Union at the given loaded coupling symbol, then verify the read-back.
        /// Returns false if the set failed OR the read-back does not match.
        /// </summary>
        public static bool SetSingle(ConduitType? type, ElementId? symbolId)
        {
            try
            {
                // An invalid id is refused here. This method only points the Union at a real
                // symbol; putting back an empty original goes through Restore.
                if (type == null || symbolId == null || symbolId == ElementId.InvalidElementId)
                {
                    RunLogger.Warn("Set union failed: no target coupling symbol.");
                    return false;
                }
                Parameter? p = UnionParam(type);
                if (p == null)
                {
                    RunLogger.Warn("Set union failed: the conduit type has no Union parameter.");
                    return false;
                }
                // Checked before Set so the log names the real cause instead of a generic Set
                // failure.
                if (p.IsReadOnly)
                {
                    RunLogger.Warn("Set union failed: the Union parameter is read-only on this type.");
                    return false;
                }
                if (!p.Set(symbolId))
                {
                    RunLogger.Warn("Set union failed: parameter Set returned false for id " + symbolId.Value + ".");
                    return false;
                }
                // A true result from Set is not taken as proof; the value is read again from the
                // type. A null read-back means the parameter or the read failed. It becomes the
                // invalid id's value so the verifier always gets a number.
                ElementId readBack = ReadBackUnionId(type);
                long actual        = readBack != null ? readBack.Value : ElementId.InvalidElementId.Value;
                if (!ConduitRouteIQ.Core.RunTemplate.FittingFidelity.UnionAssignmentVerified(symbolId.Value, actual))
                {
                    RunLogger.Warn("Set union failed: read-back id " + actual + " does not match requested id " + symbolId.Value + ".");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                RunLogger.Warn("Set union failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Restore the type's Union to the captured original element id and verify the read-back.
        /// Returns false for an uncaptured or null backup.
        /// </summary>
        public static bool Restore(ConduitType? type, UnionRuleBackup? backup)
        {
            // Checked outside the try: without a captured original there is nothing exact to write
            // back, so the type is left as it is.
            if (backup == null || !backup.Captured) return false;
            try
            {
                Parameter? p = UnionParam(type);
                if (p == null)
                {
                    // Restore failures are logged as errors, because the type's original Union has
                    // not been put back.
                    RunLogger.Error("Restore union failed: the conduit type has no Union parameter.");
                    return false;
                }
                // Unlike SetSingle, an invalid id is not refused here, so an original empty Union
                // is written back as it was captured.
                if (!p.Set(backup.OriginalUnionId))
                {
                    RunLogger.Error("Restore union failed: parameter Set returned false (original " + backup.OriginalDescription + ").");
                    return false;
                }
                ElementId readBack = ReadBackUnionId(type);
                long actual        = readBack != null ? readBack.Value : ElementId.InvalidElementId.Value;
                bool ok            = ConduitRouteIQ.Core.RunTemplate.FittingFidelity.UnionRestoreVerified(
                                          backup.OriginalUnionId.Value, actual);
                if (!ok)
                {
                    RunLogger.Error("Restore union failed: read-back id " + actual + " does not match original id "
                                        + backup.OriginalUnionId.Value + " (" + backup.OriginalDescription + ").");
                }
                return ok;
            }
            catch (Exception ex)
            {
                RunLogger.Error("Restore union failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Human-readable Union description for the log. Never throws.</summary>
        public static string Describe(ConduitType? type, Document? doc)
        {
            try
            {
                Parameter? p = UnionParam(type);
                if (p == null) return "Union=(no Union parameter on this conduit type)";
                ElementId symbolId = p.AsElementId() ?? ElementId.InvalidElementId;
                // The type's own document is used when doc is null. type is non-null here because
                // a null type returned above.
                return "Union=" + DescribeSymbol(doc ?? type!.Document, symbolId);
            }
            catch (Exception ex)
            {
                return "(describe failed: " + ex.Message + ")";
            }
        }

        private static Parameter? UnionParam(ConduitType? type)
        {
            // Any exception from the lookup is folded into null, so callers have a single "no
            // Union parameter" path.
            try { return type?.get_Parameter(BuiltInParameter.RBS_CURVETYPE_DEFAULT_UNION_PARAM); }
            catch { return null; }
        }

        private static ElementId? ReadBackUnionId(ConduitType? type)
        {
            try
            {
                var p = UnionParam(type);
                // Null means no parameter or a failed read. InvalidElementId means the parameter
                // exists but holds no fitting.
                return p == null ? null : (p.AsElementId() ?? ElementId.InvalidElementId);
            }
            catch { return null; }
        }

        private static string DescribeSymbol(Document? doc, ElementId? id)
        {
            try
            {
                // Null and invalid ids both read as "(none)" in the log.
                if (id == null || id == ElementId.InvalidElementId) return "(none)";
                if (doc != null && doc.GetElement(id) is FamilySymbol sym)
                {
                    string fam = sym.Family != null ? sym.Family.Name : "?";
                    return "'" + fam + " / " + sym.Name + "' (id " + id.Value + ")";
                }
                // Reached when doc is null or the id resolves to something other than a family
                // symbol.
                return "id " + id.Value + " (not a loaded family symbol)";
            }
            catch { return "id ?"; }
        }
    }
}
