/*
 * Decides whether a value of one storage type may be written to a parameter of another. Integer
 * may go to Integer, Double or String, and Double to Double or String. String and ElementId only
 * go to their own type, and None on either side is never compatible.
 */
namespace ConduitRouteIQ.Core.ParamTransfer
{
    public static class TypeCompatibility
    {
        public static bool IsCompatible(MirrorStorageType source, MirrorStorageType dest)
        {
            if (source == MirrorStorageType.None || dest == MirrorStorageType.None) return false;

            switch (source)
            {
                case MirrorStorageType.Integer:
                    return dest == MirrorStorageType.Integer || dest == MirrorStorageType.Double || dest == MirrorStorageType.String;
                case MirrorStorageType.Double:
                    return dest == MirrorStorageType.Double || dest == MirrorStorageType.String;
                case MirrorStorageType.String:
                    return dest == MirrorStorageType.String;
                case MirrorStorageType.ElementId:
                    return dest == MirrorStorageType.ElementId;
            }
            // Any other source type falls through here and is incompatible.
            return false;
        }
    }
}
