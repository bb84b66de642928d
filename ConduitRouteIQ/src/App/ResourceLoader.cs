using System.Drawing;
using System.IO;

namespace ConduitRouteIQ.App;

/// <summary>Ribbon icons embedded in the add-in as <c>ConduitRouteIQ.Icons.&lt;group&gt;.&lt;name&gt;&lt;px&gt;.png</c>.
/// (Real Revit takes a WPF ImageSource; the stand-in host takes a System.Drawing image.)</summary>
internal static class ResourceLoader
{
    public static Image LoadImage(string key)
    {
        Stream stream = typeof(ResourceLoader).Assembly.GetManifestResourceStream("ConduitRouteIQ.Icons." + key + ".png");
        if (stream == null) return null;
        using (stream)
        using (var image = Image.FromStream(stream))
            return new Bitmap(image);
    }
}
