// Stand-in for Civil 3D's ribbon (Autodesk.Windows). The ribbon is WPF and is not drawn; a console has none, so
// ComponentManager.Ribbon stays null. The WPF-typed members are kept to RibbonButton, which only the ribbon loads.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; }
#pragma warning disable CS0067 // raised by the host once its ribbon exists
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
#pragma warning restore CS0067
    }

    public class RibbonItemEventArgs : EventArgs { }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        /// <summary>
        /// Holds RibbonButton only here; AutoCAD's Items is a RibbonItemCollection that takes any
        /// RibbonItem.
        /// </summary>
        public List<RibbonButton> Items { get; } = new List<RibbonButton>();
    }

    public enum RibbonItemSize { Standard, Large }

    public class RibbonButton
    {
        public RibbonItemSize Size { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public bool IsToolTipEnabled { get; set; }
        public Orientation Orientation { get; set; }
        public Uri HelpSource { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public object ToolTip { get; set; }
        public ICommand CommandHandler { get; set; }
        public ImageSource LargeImage { get; set; }
    }
}
