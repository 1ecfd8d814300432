// Stand-in for Civil 3D's / AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput): selection by DXF name and the current view.
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { Error = -5002, OK = 5100 }

    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value) { Values = value; }
        internal TypedValue[] Values { get; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public ObjectId[] GetObjectIds() => ids;
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class Editor
    {
        private readonly Document document;
        internal Editor(Document document) { this.document = document; }

        // Selects the model space's entities whose DXF name is the filter's DxfCode.Start value; the other codes are not read.
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var name = (string)filter.Values.First(v => v.TypeCode == (int)DxfCode.Start).Value;
            var ids = document.Database.ModelSpace.Where(id => ((Entity)id.Target).DxfName == name).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public ViewTableRecord GetCurrentView()
        {
            var view = new ViewTableRecord { VisualStyleId = document.CurrentView.VisualStyleId };
            view.CopyFrom(document.CurrentView);
            return view;
        }

        public void SetCurrentView(ViewTableRecord value)
        {
            document.CurrentView.VisualStyleId = value.VisualStyleId;
            document.CurrentView.CopyFrom(value);
        }

        // The renderer is not rebuilt: there is nothing to redraw.
        public void Regen() { }
    }
}
