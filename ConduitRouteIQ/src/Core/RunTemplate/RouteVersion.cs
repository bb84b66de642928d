using System.Globalization;

namespace ConduitRouteIQ.Core.RunTemplate;

/// <summary>
/// A stable version token for a template's geometry — shared by the generator and the comparer (which
/// detects "template was edited after the run was generated"). It changes whenever the schema version,
/// segment count, total segment length or timestamp changes, so an older run's token no longer matches
/// and a TEMPLATE CHANGED diff surfaces.
/// </summary>
public static class RouteVersion
{
    /// <summary>
    /// Example: schema 3 with segments of 10.5 and 4.25 ft gives "v3:s2:L14.75:" plus ModifiedUtc,
    /// else CreatedUtc. Invariant culture keeps the token identical across locales.
    /// </summary>
    public static string Token(ConduitRunTemplate t)
    {
        if (t == null) return "";
        double total = 0.0;
        int count = 0;
        if (t.Segments != null)
            foreach (var s in t.Segments) { total += s.LengthFeet; count++; }
        return string.Format(CultureInfo.InvariantCulture,
            "v{0}:s{1}:L{2:0.####}:{3}",
            t.SchemaVersion, count, total, t.ModifiedUtc ?? t.CreatedUtc ?? "");
    }
}
