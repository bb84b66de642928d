/*
 * Pairs a level's id, name and elevation; the name is its display text.
 */
namespace ConduitRouteIQ.UI
{
    public sealed class LevelChoice
    {
        public long Id;
        public string Name;
        public double Elevation;

        public override string ToString()
        {
            return Name;
        }
    }
}
