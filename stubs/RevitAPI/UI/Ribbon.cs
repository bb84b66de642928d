// Stand-in for Autodesk Revit's API (RevitAPIUI.dll), written from the add-in's calls; not Autodesk code.
// Real Revit's button images are WPF ImageSource; WPF does not run under Mono, so here they are System.Drawing.Image.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.UI
{
    /// <summary>The session as an application's OnStartup sees it: it can add ribbon tabs, panels and buttons.</summary>
    public partial class UIControlledApplication
    {
        private readonly List<string> _tabs = new List<string>();
        private readonly Dictionary<string, List<RibbonPanel>> _panels = new Dictionary<string, List<RibbonPanel>>();

        /// <summary>Stand-in only: the host makes it.</summary>
        public UIControlledApplication(Application application, IntPtr mainWindowHandle)
        {
            MainWindowHandle = mainWindowHandle;
        }

        public IntPtr MainWindowHandle { get; }

        /// <summary>Stand-in only: the custom tabs in the order made.</summary>
        public IList<string> TabNames => _tabs.AsReadOnly();

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName)) throw new ArgumentNullException(nameof(tabName));
            if (_tabs.Contains(tabName)) throw new ArgumentException("A tab named '" + tabName + "' already exists.", nameof(tabName));
            _tabs.Add(tabName);
            _panels[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panels = PanelsOf(tabName);
            if (string.IsNullOrEmpty(panelName)) throw new ArgumentNullException(nameof(panelName));
            if (panels.Any(p => p.Name == panelName)) throw new ArgumentException("The tab '" + tabName + "' already has a panel named '" + panelName + "'.", nameof(panelName));
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => new List<RibbonPanel>(PanelsOf(tabName));

        private List<RibbonPanel> PanelsOf(string tabName)
        {
            if (tabName == null || !_panels.TryGetValue(tabName, out var panels))
                throw new ArgumentException("There is no tab named '" + tabName + "'.", nameof(tabName));
            return panels;
        }
    }

    public partial class RibbonPanel
    {
        private readonly List<RibbonItemData> _items = new List<RibbonItemData>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        /// <summary>Stand-in only: what was added, in order.</summary>
        public IList<RibbonItemData> ItemData => _items.AsReadOnly();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData == null) throw new ArgumentNullException(nameof(itemData));
            if (_items.Any(i => i.Name == itemData.Name)) throw new ArgumentException("The panel '" + Name + "' already has an item named '" + itemData.Name + "'.", nameof(itemData));
            _items.Add(itemData);
            return new RibbonItem();
        }
    }

    /// <summary>What a ribbon item is made from.</summary>
    public abstract partial class RibbonItemData
    {
        internal RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public abstract partial class ButtonData : RibbonItemData
    {
        internal ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; }
        /// <summary>16 px image (WPF ImageSource in real Revit).</summary>
        public Image Image { get; set; }
        /// <summary>32 px image (WPF ImageSource in real Revit).</summary>
        public Image LargeImage { get; set; }
    }

    /// <summary>A button that runs the command class <see cref="ClassName"/> from <see cref="AssemblyName"/>.</summary>
    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public partial class SplitButtonData : ButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
    }

    /// <summary>An item on a panel.</summary>
    public partial class RibbonItem
    {
        internal RibbonItem() { }
    }
}
