using System;
using ConduitRouteIQ.Core.ParamTransfer;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// Revit-facing glue between the value-type parameter identities of the core and
    /// the live <c>Autodesk.Revit.DB</c> API.
    ///
    /// Two operations:
    ///   • <see cref="ToIdentity"/> — classify a live Revit <c>Parameter</c> into
    ///     the value-type <see cref="ParamIdentity"/> we persist in the mapping.
    ///     SHARED parameters are identified by GUID; BUILT-IN by their
    ///     <c>BuiltInParameter</c> id; project parameters by their definition <c>ElementId</c>.
    ///   • <see cref="Resolve"/> — restore a <see cref="ParamIdentity"/> for a single
    ///     element: <c>Element.get_Parameter(Guid)</c> for shared,
    ///     <c>get_Parameter(BuiltInParameter)</c> for built-in, a scan of the element's
    ///     parameters for project parameters, then a <c>LookupParameter(name)</c> fallback.
    ///     Returns null when the element has no such parameter.
    /// </summary>
    public static class ParamResolver
    {
        /// <summary>Maps a Revit <see cref="Autodesk.Revit.DB.StorageType"/> to our value-type mirror.</summary>
        public static MirrorStorageType ToMirror(Autodesk.Revit.DB.StorageType st)
        {
            // Any storage type not listed here, including Revit's own None, maps to
            // MirrorStorageType.None.
            switch (st)
            {
                case Autodesk.Revit.DB.StorageType.Integer: return MirrorStorageType.Integer;
                case Autodesk.Revit.DB.StorageType.Double: return MirrorStorageType.Double;
                case Autodesk.Revit.DB.StorageType.String: return MirrorStorageType.String;
                case Autodesk.Revit.DB.StorageType.ElementId: return MirrorStorageType.ElementId;
                default: return MirrorStorageType.None;
            }
        }

        /// <summary>
        /// Classifies a live Revit <see cref="Autodesk.Revit.DB.Parameter"/> into a
        /// <see cref="ParamIdentity"/>. Returns null when the parameter is unusable as a
        /// mapping basis — e.g. its <see cref="Autodesk.Revit.DB.Parameter.Definition"/>
        /// is unreadable. Callers treat a null identity as "cannot map this parameter".
        /// </summary>
        public static ParamIdentity ToIdentity(Autodesk.Revit.DB.Parameter p)
        {
            if (p == null) return null;

            Autodesk.Revit.DB.Definition def = null;
            // Reading Definition can throw. A parameter whose definition cannot be read gets a
            // null identity and is treated as unmappable.
            try { def = p.Definition; } catch { def = null; }
            if (def == null) return null;

            string name = SafeName(def);
            MirrorStorageType type = ToMirror(p.StorageType);
            // This falls back to true when the flag cannot be read, so an unreadable parameter is
            // never reported as writable.
            bool readOnly = SafeIsReadOnly(p);

            // SHARED first — identifying them by GUID is what makes the mapping survive a rename.
            if (SafeIsShared(p))
            {
                // If the GUID is empty or cannot be read, the parameter falls through to the
                // internal-definition checks below.
                try
                {
                    System.Guid g = p.GUID; // shared parameters expose the shared-param GUID here
                    if (g != System.Guid.Empty)
                        return ParamIdentity.ForShared(name, g, type, readOnly, 0);
                }
                catch { /* fall through to other kinds */ }
            }

            // BUILT-IN / PROJECT — internal params carry a stable name-independent id.
            var ip = def as Autodesk.Revit.DB.InternalDefinition;
            if (ip != null)
            {
                // -1 is the only value treated as "not built-in". A throwing getter also lands
                // here, which sends the parameter to the project-parameter path.
                Autodesk.Revit.DB.BuiltInParameter bip =
                    (Autodesk.Revit.DB.BuiltInParameter)(-1); // sentinel = not built-in
                try { bip = ip.BuiltInParameter; } catch { bip = (Autodesk.Revit.DB.BuiltInParameter)(-1); }

                // Built-in ids are negative, so only the exact -1 sentinel is excluded here.
                if ((long)bip != -1)
                    return ParamIdentity.ForBuiltIn(name, (int)bip, type, readOnly, 0);

                // A user-created project parameter (not shared, not built-in) — keyed by
                // the definition ElementId so a rename is resilient.
                try
                {
                    // An invalid or missing definition id means a non-shared, non-built-in
                    // parameter ends up unmappable.
                    if (ip.Id != null && ip.Id != Autodesk.Revit.DB.ElementId.InvalidElementId)
                        return ParamIdentity.ForProject(name, ip.Id.Value, type, readOnly, 0);
                }
                catch { /* leave null */ }
            }

            // A non-internal definition that was NOT shared cannot be stably
            // identified; report "unmappable" rather than guess.
            return null;
        }

        /// <summary>
        /// Restores a <see cref="ParamIdentity"/> to a live Revit parameter on
        /// <paramref name="e"/>. Returns null when the element lacks the parameter
        /// (caller skips such elements). Tries the stable id kind first, then a
        /// name fallback.
        /// </summary>
        public static Autodesk.Revit.DB.Parameter Resolve(Autodesk.Revit.DB.Element e, ParamIdentity id)
        {
            // An identity of kind None never resolves, even if it carries a display name.
            if (e == null || id == null || id.IsNone) return null;

            try
            {
                // When a kind-specific lookup finds nothing, its case breaks out to the name
                // fallback below. It does not return null.
                switch (id.Kind)
                {
                    case ParamIdentityKind.Shared:
                        {
                            System.Guid g = id.SharedGuidValue;
                            if (g != System.Guid.Empty)
                            {
                                Autodesk.Revit.DB.Parameter byGuid = e.get_Parameter(g);
                                if (byGuid != null) return byGuid;
                            }
                            break;
                        }
                    case ParamIdentityKind.BuiltIn:
                        {
                            try
                            {
                                // The enum cast does not validate the number. The catch covers
                                // whatever get_Parameter does with an undefined value, and both
                                // outcomes reach the name fallback.
                                var bip = (Autodesk.Revit.DB.BuiltInParameter)id.BuiltInId;
                                Autodesk.Revit.DB.Parameter byBip = e.get_Parameter(bip);
                                if (byBip != null) return byBip;
                            }
                            catch { /* id not a valid BuiltInParameter — fall through */ }
                            break;
                        }
                    case ParamIdentityKind.Project:
                        {
                            // No direct "get by definition ElementId" overload, so scan
                            // the element's parameters for the definition we captured.
                            foreach (Autodesk.Revit.DB.Parameter p in e.Parameters)
                            {
                                Autodesk.Revit.DB.InternalDefinition d = null;
                                try { d = p.Definition as Autodesk.Revit.DB.InternalDefinition; } catch { d = null; }
                                // Definition ids are matched by their long value against the
                                // captured ParamElementId. A definition that cannot be read is
                                // skipped.
                                if (d != null && d.Id != null && d.Id.Value == id.ParamElementId)
                                    return p;
                            }
                            break;
                        }
                }

                // NAME FALLBACK — last resort.
                if (!string.IsNullOrEmpty(id.DisplayName))
                {
                    // Matching by name can return a different parameter that happens to share the
                    // display name, so this only runs after the stable lookups fail.
                    Autodesk.Revit.DB.Parameter byName = e.LookupParameter(id.DisplayName);
                    if (byName != null) return byName;
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged. The caller gets null, the same result as for a
                // missing parameter.
                RunLogger.Warn("ParamResolver.Resolve failed for '" + (id.DisplayName ?? "?") + "': " + ex.Message);
            }

            return null;
        }

        // ---- safe property probes ----

        private static string SafeName(Autodesk.Revit.DB.Definition def)
        {
            // On failure the placeholder becomes the identity's name, and the name fallback would
            // later search for it.
            try { return def.Name; } catch { return "(unnamed)"; }
        }

        private static bool SafeIsShared(Autodesk.Revit.DB.Parameter p)
        {
            // Returning false on failure skips the GUID path, so classification continues with the
            // internal-definition checks.
            try { return p.IsShared; } catch { return false; }
        }

        private static bool SafeIsReadOnly(Autodesk.Revit.DB.Parameter p)
        {
            try { return p.IsReadOnly; } catch { return true; }
        }
    }
}
