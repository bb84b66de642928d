using System.Windows.Forms;

namespace Velrato.Shared.UI
{
    /// <summary>What a shared dialog needs from the host: the window that owns it
    /// and the plug-in's name for titles and stored window state.</summary>
    public sealed class IqHostContext
    {
        /// <summary>
        /// Either argument may be null. Consumers then skip ownership and the title prefix, and key
        /// stored state under "Shared".
        /// </summary>
        public IqHostContext(IWin32Window owner, string pluginName)
        {
            Owner = owner;
            PluginName = pluginName;
        }

        public IWin32Window Owner { get; }
        public string PluginName { get; }
    }
}
