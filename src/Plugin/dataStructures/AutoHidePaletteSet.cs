using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using System;

namespace Plugin.dataStructures
{
    /// <summary>
    /// Hides the palette while no document is active, and restores its earlier visibility when a
    /// document becomes active.
    /// </summary>
    public class AutoHidePaletteSet : PaletteSet
    {
        private DocumentCollection docs;
        private bool isInStartingPage;
        private bool wasVisibleBeforeDocChange = false;

        public AutoHidePaletteSet(string name, Guid toolID) : base(name, toolID)
        {
            docs = Application.DocumentManager;
            docs.DocumentActivated += OnDocumentActivated;
            docs.DocumentToBeActivated += OnDocumentToBeActivated;

            Load += (object o, PalettePersistEventArgs e) =>
            {
                // Defaults to false when the setting has never been saved.
                WasVisibleBeforeSoftwareClose = Convert.ToBoolean(e.ConfigurationSection.ReadProperty("WasVisibleBeforeSoftwareClose", false));
            };

            Save += (object o, PalettePersistEventArgs e) =>
            {
                e.ConfigurationSection.WriteProperty("WasVisibleBeforeSoftwareClose", Visible);
            };
        }

        private void OnDocumentToBeActivated(object sender,DocumentCollectionEventArgs e)
        {
            // Skipped on the start page, where the palette is forced hidden, so that state never
            // overwrites the remembered visibility.
            if (!isInStartingPage)
            {
                wasVisibleBeforeDocChange = Visible;
            }
        }

        private void OnDocumentActivated(object sender,DocumentCollectionEventArgs e)
        {
            Visible = e.Document != null && wasVisibleBeforeDocChange;
            // A null document means the start page is showing.
            isInStartingPage = e.Document == null;
        }

        public bool WasVisibleBeforeSoftwareClose { get; private set; }
        public bool WasVisibleInLastWorkspace { get; set; }
    }
}
