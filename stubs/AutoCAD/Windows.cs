// Stand-in for Civil 3D's / AutoCAD's .NET API (Autodesk.AutoCAD.Windows): palette sets, whose settings the host keeps
// across restarts, and the document window. Palettes are WPF and are not drawn.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8 }

    public enum PaletteSetTitleBarLocation { Left, Right }

    public class Window
    {
        public System.Windows.Size DeviceIndependentSize { get; } = new System.Windows.Size(1280, 720);
    }

    public class ConfigurationSection
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public object ReadProperty(string name, object defaultValue) => properties.TryGetValue(name, out var value) ? value : defaultValue;
        public void WriteProperty(string name, object value) => properties[name] = value;
    }

    public class PalettePersistEventArgs : EventArgs
    {
        public PalettePersistEventArgs(ConfigurationSection configurationSection) { ConfigurationSection = configurationSection; }
        public ConfigurationSection ConfigurationSection { get; }
    }

    public class PaletteSet : IDisposable
    {
        // The host's saved settings of each palette set, by its id.
        private static readonly Dictionary<Guid, ConfigurationSection> savedSettings = new Dictionary<Guid, ConfigurationSection>();
        private readonly Guid toolId;
        private bool visible;
        private bool loaded;

        public PaletteSet(string name, Guid toolID)
        {
            Name = name;
            toolId = toolID;
        }

        public event EventHandler<PalettePersistEventArgs> Load;
        public event EventHandler<PalettePersistEventArgs> Save;

        public string Name { get; set; }
        public PaletteSetStyles Style { get; set; }
        public PaletteSetTitleBarLocation TitleBarLocation { get; set; }

        // The first time it is shown, the host loads its saved settings.
        public bool Visible
        {
            get => visible;
            set
            {
                if (value && !loaded)
                {
                    loaded = true;
                    Load?.Invoke(this, new PalettePersistEventArgs(savedSettings.TryGetValue(toolId, out var section) ? section : new ConfigurationSection()));
                }
                visible = value;
            }
        }

        public void AddVisual(string name, System.Windows.Media.Visual control) { }

        // The host closes the palette set and saves its settings.
        public void Dispose()
        {
            var section = new ConfigurationSection();
            Save?.Invoke(this, new PalettePersistEventArgs(section));
            savedSettings[toolId] = section;
        }
    }
}
