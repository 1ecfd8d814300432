/*
 * Carries the graphics manager, viewport number and GS view that InteractWithView passes to its
 * callbacks.
 */
namespace Plugin.dataStructures
{
    public class ViewInteractionParameters
    {
        public Autodesk.AutoCAD.GraphicsSystem.Manager graphicsManager;
        public Autodesk.AutoCAD.GraphicsSystem.View acadView;
        public int viewportNo = -1;
    }
}
