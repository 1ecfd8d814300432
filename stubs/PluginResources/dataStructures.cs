// Replacement for the vendor's shared palette library (PluginResources.dataStructures and PluginResources.Utility):
// what the palettes ask of a host, and the export's options and results.
using System;
using System.Collections.Generic;
using PluginResources.Utility;
using repoInterface;
using View = repoInterface.dataTypes.customTickets.View;

namespace PluginResources.Utility
{
    public enum LevelOfDetail { LOW, MEDIUM, HIGH, VERY_HIGH, CUSTOM, MAXIMUM }
}

namespace PluginResources.dataStructures
{
    // What the palettes call on the host program.
    public interface IProgramInteractionManager
    {
        string HostName { get; }
        bool IsExporting { get; set; }
        bool SupportsClashSync { get; }
        bool SupportsLevelOfDetail { get; }
        bool CanExportTextures { get; }
        bool CanExport2DViews { get; }
        bool SupportsPins { get; }
        event EventHandler DisplayStyleChanged;
        event EventHandler<ProjectUnitsChangedEventArgs> ProjectUnitsChanged;
        event EventHandler ActiveDocumentChanged;
        List<Exportable2DView> GetExportable2DViews();
        void MoveViewpoint(View repoView, Units repoUnits);
        void GetScreenshot(Action<string> callBackWithFilePath);
        Units GetProjectUnits();
        void ExportToFile(ExportOptions exportOpts, Action<float> progressUpdate, Action<string> progressMsgUpdate, Action<ExportResults, Exception> cb);
        void SaveViewPoint(Units repoUnits, Action<Viewpoint> repoViewCallback);
        string GetSelectedClashReport();
        List<string> GetClashReports();
        List<Clash> GetClashesFromReport(string reportName);
        List<Clash> GetClashesFromReport(string reportName, Units units);
        void UpdateClashes(string reportName, List<Clash> updatedClashes);
        void AddPins(List<AddPinRequest> pinInfo, Units units, Action onComplete = null);
        void RemovePin(string pinName, Action onComplete);
        void RemoveAllPins(Action onComplete);
        void SelectPin(string pinName);
        void PickPoint(Units units, Action<string> instructionUpdate, Action onCancelled, Action<List<double>> onComplete);
        View GetClashViewpoint(Clash clash, Units units);
        void CancelExport();
    }

    public class ExportOptions
    {
        public LevelOfDetail LevelOfDetail { get; set; }
        public string FilePath { get; set; }
        public Units Units { get; set; }
    }

    public class ExportResults
    {
        public int TotalEntities { get; set; }
        public int ProcessedEntities { get; set; }
        public float CurrentProgress => TotalEntities == 0 ? 0 : (float)ProcessedEntities / TotalEntities;
        // The names of the entities that could not be exported, by their type.
        public Dictionary<string, List<string>> UnsupportedTypes { get; } = new Dictionary<string, List<string>>();

        public void AddUnsupportedType(Type type, string entityName)
        {
            if (!UnsupportedTypes.TryGetValue(type.Name, out var names))
            {
                UnsupportedTypes.Add(type.Name, names = new List<string>());
            }
            names.Add(entityName);
        }
    }

    public class ProjectUnitsChangedEventArgs : EventArgs
    {
        public ProjectUnitsChangedEventArgs(Units units) { Units = units; }
        public Units Units { get; }
    }

    public class Exportable2DView { }

    public class AddPinRequest { }

    public class Clash { }
}
