using Velrato.Shared.UI;

namespace ConduitRouteIQ.UI
{
    /// <summary>The host context the add-in's dialogs are owned by; set once at start-up.</summary>
    public static class IqUiContext
    {
        /// <summary>
        /// Null until something assigns it.
        /// </summary>
        public static IqHostContext Current { get; set; }
    }
}
