namespace ConduitRouteIQ.Core.Assignment
{
    /// <summary>One row of the Route Conduit dialog's circuit list: a circuit (or boat-group) token and whether it is checked.</summary>
    public sealed class CircuitGroup
    {
        public string Token { get; set; }
        public bool Checked { get; set; }
    }
}
