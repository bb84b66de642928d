/*
 * Names a coupling by family and type, together with a link instance id.
 */
namespace ConduitRouteIQ.Services;

public struct CouplingNeed
{
    public string Family;
    public string Type;
    public long LinkInstanceId;
}
