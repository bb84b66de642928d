/*
 * Empty type whose assembly location shows which file the resolver loaded.
 */
namespace ResolverProbe
{
    public sealed class Marker
    {
    }
}
