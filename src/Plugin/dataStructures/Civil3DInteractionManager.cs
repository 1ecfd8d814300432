/*
 * Connects the plugin's host-neutral interaction interface to the active AutoCAD/Civil 3D
 * document. It moves and reads the camera, exports through CivilExporter, takes screenshots,
 * reports drawing units, and mirrors clipping planes as one section entity in model space. Both
 * viewpoint methods go through InteractWithView, which locks the document, finds the 3D graphics
 * view of the current viewport and hands it to a callback. Positions and lengths are converted
 * between the repo units passed in and the drawing's Insunits in both directions. The section
 * entity this class adds is tracked in currentSectionId so that MoveViewpoint can erase it before
 * applying a new one.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Exception = System.Exception;
using PluginResources.dataStructures;
using repoInterface.dataTypes.customTickets;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Plugin.Utils;
using System.Linq;
using Plugin.Exporter;
using Autodesk.AutoCAD.EditorInput;
using repoInterface;
using Autodesk.AutoCAD.GraphicsSystem;
using Section = Autodesk.AutoCAD.DatabaseServices.Section;
using View = repoInterface.dataTypes.customTickets.View;

namespace Plugin.dataStructures
{
    internal class Civil3DInteractionManager : IProgramInteractionManager
    {
        public string HostName => "Civil 3D";
        public bool IsExporting { get; set; }
        public bool SupportsClashSync => false;
        public bool SupportsLevelOfDetail => true;
        public bool CanExportTextures => false;
        public bool CanExport2DViews => false;
        public bool SupportsPins => false;
        private CivilExporter exporter;
        /// <summary>
        /// Id of the section entity this class last appended to model space; a default id means
        /// none is tracked. ApplySectionPlane sets it and RemoveExistingSectionPlane erases the
        /// entity and resets it.
        /// </summary>
        private ObjectId currentSectionId = new ObjectId();
        public event EventHandler DisplayStyleChanged; 
        public event EventHandler<ProjectUnitsChangedEventArgs> ProjectUnitsChanged;
        public event EventHandler ActiveDocumentChanged;

        /// <summary>
        /// Last units seen by CheckIfUnitsUpdated, used to detect a change between calls.
        /// </summary>
        private Units projectUnits;

        public List<Exportable2DView> GetExportable2DViews()
        {
            // Always empty, matching CanExport2DViews being false.
            return new List<Exportable2DView>();
        }

        public void MoveViewpoint(View repoView, Units repoUnits)
        {
            if (repoView.IsValid())
            {
                // The old section is erased before the camera moves, so a view without clipping
                // planes leaves no section behind.
                RemoveExistingSectionPlane();

                InteractWithView((ViewInteractionParameters vp) =>
                {
                    if (vp.acadView == null)
                    {
                        // Without a graphics view there is nothing to move, so the request is
                        // dropped silently.
                        return;
                    }

                    var position = repoView.camera.position.RepoApiToCivilPoint();
                    var repoUnitsValue = repoUnits.ToAutocadUnits();
                    var hostUnits = Application.DocumentManager.MdiActiveDocument.Database.Insunits;
                    // Only the position is scaled to drawing units; direction vectors are unitless
                    // and pass through unchanged.
                    position = position.ConvertToUnits(repoUnitsValue, hostUnits);
                    var target = repoView.camera.forward.RepoApiToCivilVector();
                    // The target is one unit along the forward vector from the position; only its
                    // direction from the position matters to SetView.
                    var targetPoint = position + target;

                    double fieldWidth;
                    double fieldHeight;

                    Projection newProjection;
                    if (repoView.camera.IsPerspective())
                    {
                        double aspectRatio = vp.acadView.FieldWidth / vp.acadView.FieldHeight;
                        // 2·tan(π/6) ≈ 1.1547, which is the height seen at unit distance through a
                        // 60 degree vertical angle; the width keeps the viewport's current aspect
                        // ratio.
                        fieldHeight = 2.0 * Math.Tan(Math.PI / 6); //Magic number, but follows the logic of the autocad API
                        fieldWidth = fieldHeight * aspectRatio;

                        newProjection = Projection.Perspective;
                    }
                    else
                    {
                        // For parallel views the repo camera size is treated as a length and
                        // converted into drawing units.
                        fieldWidth = repoView.camera.size.ConvertToUnits(repoUnitsValue, hostUnits);
                        fieldHeight = fieldWidth * 2;
                        newProjection = Projection.Parallel;
                    }

                    vp.acadView.SetView(position, targetPoint,
                        repoView.camera.up.RepoApiToCivilVector(), fieldWidth, fieldHeight,
                        newProjection);
                    // Pushing the view to the viewport makes the change visible; changing the GS
                    // view alone does not update the viewport.
                    vp.graphicsManager.SetViewportFromView(vp.viewportNo, vp.acadView, true, true, false);

                    if (repoView.AreClippingPlanesValid())
                    {
                        // Each clip keeps its normal and direction, and only its distance along
                        // the normal is rescaled to drawing units before a section entity is built
                        // from the list.
                        ApplySectionPlane(repoView.clippingPlanes.ConvertAll(clip => new Clip
                        {
                            normal = clip.normal,
                            distance = clip.distance.ConvertToUnits(repoUnitsValue, hostUnits),
                            clipDirection = clip.clipDirection
                        }));
                    }
                });
            }
        }

        public void GetScreenshot(Action<string> callBackWithFilePath)
        {
            try
            {
                var screenshotCreator = new ScreenshotCreator();
                var filePath = screenshotCreator.GetScreenshot();
                // A null path means no image was produced, and the callback is then skipped.
                if (filePath != null)
                {
                    callBackWithFilePath(filePath);
                }
            }
            catch (Exception e)
            {

                // The original exception is kept as the inner exception.
                throw new Exception("Failed to generate screenshot: " + e.Message, e);
            }            
        }

        public Units GetProjectUnits()
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = document.Database;
            var hostUnits = db.Insunits;
            // Reads the drawing's Insunits and maps it to the repo unit type.
            return hostUnits.ToRepoUnits();
        }

        public void ExportToFile(ExportOptions exportOpts, Action<float> progressUpdate,
            Action<string> progressMsgUpdate, Action<ExportResults, Exception> cb)
        {
            ExportResults results = null;
            try
            {
                // Kept in a field so CancelExport can set the cancel flag on the running exporter.
                exporter = new CivilExporter(progressUpdate, progressMsgUpdate);
                var db = Application.DocumentManager.MdiActiveDocument.Database;
                var hostUnits = db.Insunits;
                results = exporter.ExportToFile(exportOpts, hostUnits);
                cb(results, null);
            }
            catch (Exception e)
            {
                // On failure the callback gets the exception; results stays null if the exporter
                // threw before returning.
                cb(results, e);
            }
        }

        public void SaveViewPoint(Units repoUnits, Action<repoInterface.Viewpoint> repoViewCallback)
        {
            InteractWithView((ViewInteractionParameters vp) =>
            {
                if (vp.acadView == null)
                {
                    // A default Viewpoint is returned when no graphics view can be found, so the
                    // caller is still answered.
                    repoViewCallback(new repoInterface.Viewpoint());
                    return;
                }

                var db = Application.DocumentManager.MdiActiveDocument.Database;
                var hostUnits = db.Insunits;
                var repoUnitsValue = repoUnits.ToAutocadUnits();
                // Reverse of MoveViewpoint: drawing units are converted back to the repo units the
                // caller asked for.
                var position = vp.acadView.Position.ConvertToUnits(hostUnits, repoUnitsValue);
                var target = vp.acadView.Target.ConvertToUnits(hostUnits, repoUnitsValue) - position;
                target = target.GetNormal();
                // View direction × up gives the right vector; both are normalized so the repo
                // receives unit vectors.
                var right = target.CrossProduct(vp.acadView.UpVector);
                right = right.GetNormal();
                var repoView = new repoInterface.Viewpoint()
                {
                    position = position.CivilToRepoApiPoint(),
                    up = vp.acadView.UpVector.CivilToRepoApiVector(),
                    view_dir = target.CivilToRepoApiVector(),
                    right = right.CivilToRepoApiVector(),
                    IsPerspective = vp.acadView.IsPerspective,
                    orthographicSize = vp.acadView.FieldWidth.ConvertToUnits(hostUnits, repoUnitsValue)
                };

                try
                {
                    var clippingPlanes = GetClippingPlanesFromView();
                    // clippingPlanes is only set when the drawing has a section; with none the
                    // viewpoint carries no planes.
                    if (clippingPlanes.Count > 0)
                    {
                        clippingPlanes.ForEach(clip => clip.distance = clip.distance.ConvertToUnits(hostUnits, repoUnitsValue));
                        repoView.clippingPlanes = clippingPlanes;
                    }                    
                }
                catch (Exception e)
                {

                    // Errors for zero-tolerance cases, such as several sections or an unsupported
                    // shape, surface here with their message kept.
                    throw new Exception("Failed to get section planes from view: " + e.Message, e);
                }

                repoViewCallback?.Invoke(repoView);
            });
        }

        public string GetSelectedClashReport()
        {
            throw new NotImplementedException();
        }

        public List<string> GetClashReports()
        {
            throw new NotImplementedException();
        }

        public List<Clash> GetClashesFromReport(string reportName)
        {
            throw new NotImplementedException();
        }

        public List<Clash> GetClashesFromReport(string reportName, Units units)
        {
            throw new NotImplementedException();
        }

        public void UpdateClashes(string reportName, List<Clash> updatedClashes)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Pins are not supported; the completion callback still runs at once so callers waiting on
        /// it can continue.
        /// </summary>
        public void AddPins(List<AddPinRequest> pinInfo, Units units, System.Action onComplete = null)
        {
            onComplete?.Invoke();
        }

        public void RemovePin(string pinName, Action onComplete)
        {
            onComplete?.Invoke();
        }

        public void RemoveAllPins(Action onComplete)
        {
            onComplete?.Invoke();
        }

        public void SelectPin(string pinName)
        {
        }

        public void PickPoint(Units units, Action<string> instructionUpdate, Action onCancelled, Action<List<double>> onComplete)
        {
            throw new NotImplementedException();
        }

        public View GetClashViewpoint(Clash clash, Units units)
        {
            throw new NotImplementedException();
        }

        public void CancelExport()
        {
            // Sets the flag on the exporter created by the most recent ExportToFile call.
            exporter.cancelExport = true;
        }

        internal void CheckIfUnitsUpdated()
        {
            var latestUnits = GetProjectUnits();
            // The cache is updated before the event fires, so handlers calling back into this
            // class see the new units.
            if (projectUnits != latestUnits)
            {
                projectUnits = latestUnits;
                var eventArgs = new ProjectUnitsChangedEventArgs(projectUnits);
                ProjectUnitsChanged?.Invoke(this, eventArgs);
            }
        }

        private void RemoveExistingSectionPlane()
        {            
            // Nothing is tracked, or the entity is already gone, so there is nothing to erase.
            if (currentSectionId.IsNull || currentSectionId.IsErased)
            {
                return;
            }
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                        var btr = (BlockTableRecord)tr.GetObject(
                           bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                        var section = tr.GetObject(currentSectionId, OpenMode.ForWrite) as Section;

                        // Erasing needs the section opened for write inside a locked document and
                        // a transaction.
                        section.Erase(true);

                        tr.Commit();
                    }
                    catch (Exception e)
                    {

                        throw new Exception("Failed to remove existing section plane: " + e.Message, e);
                    }
                    finally
                    {
                        // The id is reset even if erasing failed, so a later call will not try the
                        // same entity again.
                        currentSectionId = new ObjectId();
                    }
                }
            }
        }

        private List<Clip> GetClippingPlanesFromView()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;
            ObjectId sectionId = new ObjectId();

            List<Clip> repoClips = new List<Clip>();

            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {                    
                    // Selects only entities of type SECTIONOBJECT whose group codes 60 and 67 are
                    // zero.
                    var tvs = new[] { new TypedValue(60,0), new TypedValue(67,0), new TypedValue((int)DxfCode.Start, "SECTIONOBJECT") };
                    var ids = new ObjectIdCollection();
                    var selectionFilter = new SelectionFilter(tvs);
                    var psr = ed.SelectAll(selectionFilter);
                    if (psr.Status == PromptStatus.OK)
                    {
                        // Any other prompt status leaves ids empty, which returns an empty list.
                        ids = new ObjectIdCollection(psr.Value.GetObjectIds());
                    }

                    if (ids.Count == 1)
                    {
                        sectionId = ids[0];

                        var section = tr.GetObject(sectionId, OpenMode.ForRead) as Section;
                        // Only two shapes are converted: a volume section with four boundary
                        // points or a plane section with two; anything else throws.
                        if (section.State == SectionState.Volume && section.Boundary.Count == 4)
                        {
                            repoClips = CivilSectionConverter.GetRepoClipsFromVolumeSection(section);
                        }
                        else if (section.State == SectionState.Plane && section.Boundary.Count == 2)
                        {
                            repoClips = CivilSectionConverter.GetRepoClipsFromPlaneSection(section);
                        }
                        else
                        {
                            throw new Exception("Section plane not supported by alsator. Supported types: Volume sections with 4 points, plane sections with 2 points");
                        }                        
                    }
                    else if (ids.Count > 1)
                    {
                        // More than one section is rejected, because no single set of planes could
                        // be chosen.
                        throw new Exception("Too many section planes, please limit to one for the open model");
                    }
                    // The transaction only reads here, so it ends without a commit.
                    return repoClips;
                }
            }
        }

        private void ApplySectionPlane(List<Clip> repoClips)
        {           
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // Open the Block table record Model space for write
                        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                        var btr = (BlockTableRecord)tr.GetObject(
                           bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                        var entities = new List<Entity>();
                        // Only entities with known bounds take part in the box; others are
                        // skipped.
                        foreach (ObjectId id in btr)
                        {
                            var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (entity.Bounds.HasValue)
                            {
                                entities.Add(entity);
                            }
                        }
                        if (entities.Count > 0)
                        {
                            // The box is the union of all entity extents. For boxes
                            // (0,0,0)-(1,1,1) and (2,-1,0)-(3,0,5) it becomes (0,-1,0)-(3,1,5).
                            var minX = entities.Min(e => e.Bounds.Value.MinPoint.X);
                            var minY = entities.Min(e => e.Bounds.Value.MinPoint.Y);
                            var minZ = entities.Min(e => e.Bounds.Value.MinPoint.Z);
                            var maxX = entities.Max(e => e.Bounds.Value.MaxPoint.X);
                            var maxY = entities.Max(e => e.Bounds.Value.MaxPoint.Y);
                            var maxZ = entities.Max(e => e.Bounds.Value.MaxPoint.Z);
                            var box = new BoundingBox(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ));
                            var section = CivilSectionConverter.Convert(repoClips, box);
                            var newId = btr.AppendEntity(section);
                            tr.AddNewlyCreatedDBObject(section, true);
                            // The new id is recorded so the next MoveViewpoint can erase this
                            // section.
                            currentSectionId = newId;
                            section.IsLiveSectionEnabled = true;
                            // When no entity has bounds, no section is created and nothing is
                            // committed.
                            tr.Commit();
                        }
                    }
                    catch (Exception e)
                    {

                        throw new Exception("Failed to apply section plane: " + e.Message, e);
                    }
                }
            }
        }

        private void InteractWithView(Action<ViewInteractionParameters> interactionCallback)
        {
            // A null callback returns before the document is locked.
            if (interactionCallback is null)
            {
                return;
            }
            var doc = Application.DocumentManager.MdiActiveDocument;

            using (doc.LockDocument())
            {
                var graphicsManager = doc.GraphicsManager;
                // CVPORT holds the number of the active viewport, which selects the GS view to
                // use.
                var viewportNo = Convert.ToInt32(Application.GetSystemVariable("CVPORT"));
                var param = new ViewInteractionParameters()
                {
                    graphicsManager = graphicsManager,
                    viewportNo = viewportNo
                };

                param.acadView = graphicsManager.GetCurrent3dAcGsView(viewportNo);
                if (param.acadView != null)
                {
                    // Usual path: a 3D view already exists and the callback runs with it directly.
                    interactionCallback(param);
                    return;
                }
                var database = doc.Database;
                var editor = doc.Editor;


                //The below is compensating for a weird bug where the Gs get updated when
                //you change a viewpoint for the first time using civil. Instead of using
                //the wrong GsView we temporarily change the visual styles so that we can
                //get the right one, this should not cause any side effects as we restore 
                //everything back to what it was before.
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    var visualStyles = (DBDictionary)transaction.GetObject(database.VisualStyleDictionaryId, OpenMode.ForRead);

                    ObjectId currentViewStyleId;
                    using (ViewTableRecord currentView = editor.GetCurrentView())
                    {
                        currentViewStyleId = currentView.VisualStyleId;
                        // Switching to the Wireframe visual style and setting the view makes a
                        // fresh GS view available, which is fetched again before the callback
                        // runs.
                        currentView.VisualStyleId = visualStyles.GetAt("Wireframe");
                        editor.SetCurrentView(currentView);
                        param.acadView = graphicsManager.GetCurrent3dAcGsView(viewportNo);
                        interactionCallback(param);
                    }

                    //updatedView is strangely returning AcGsView and not AcgsPersViewImp as we expect even if
                    //From thereafter we get updated values
                    if (!param.acadView.IsPerspective)
                    {
                        using (ViewTableRecord updatedView = editor.GetCurrentView())
                        {
                            updatedView.VisualStyleId = currentViewStyleId;
                            editor.SetCurrentView(updatedView);
                            editor.Regen();
                        }
                    }
                    transaction.Commit();
                }
            }
        }		
    }    
}
