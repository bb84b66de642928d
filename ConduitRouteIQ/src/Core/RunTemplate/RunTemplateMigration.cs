/*
 * Repairs a parsed template in place so later code can rely on its collections. A schema version
 * of zero or less becomes 1, and each null list gets an empty one, as does the Parameters list of
 * every non-null segment. A version above CurrentSchemaVersion is lowered to it, while null
 * templates and null segment entries are left alone.
 */
using System.Collections.Generic;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Applies schema migrations in place: fills in missing collections and caps the
    /// schema version at the newest supported one.
    /// </summary>
    public static class RunTemplateMigration
    {
        public static void Migrate(ConduitRunTemplate t)
        {
            if (t == null) return;

            if (t.SchemaVersion <= 0)
                t.SchemaVersion = 1;

            if (t.OriginalElementIds == null) t.OriginalElementIds = new List<long>();
            if (t.PathPoints == null) t.PathPoints = new List<TemplatePoint>();
            if (t.Segments == null) t.Segments = new List<TemplateSegment>();
            if (t.Fittings == null) t.Fittings = new List<TemplateFitting>();
            if (t.UnsupportedNotes == null) t.UnsupportedNotes = new List<string>();

            foreach (var s in t.Segments)
            {
                if (s != null && s.Parameters == null)
                    s.Parameters = new List<TemplateParameter>();
            }

            if (t.SchemaVersion > ConduitRunTemplate.CurrentSchemaVersion)
                t.SchemaVersion = ConduitRunTemplate.CurrentSchemaVersion;
        }
    }
}
