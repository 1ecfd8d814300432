// Stand-in for Civil 3D's / AutoCAD's .NET API (Autodesk.AutoCAD.Runtime): what a plug-in implements.
namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
