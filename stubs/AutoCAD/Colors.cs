// Stand-in for Civil 3D's / AutoCAD's .NET API (Autodesk.AutoCAD.Colors): true colours and the ByLayer / ByBlock methods.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194 }

    public struct EntityColor
    {
        public EntityColor(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class Color
    {
        private Color(ColorMethod method, System.Drawing.Color value) { ColorMethod = method; ColorValue = value; }

        public ColorMethod ColorMethod { get; }
        // The true colour; empty for ByLayer and ByBlock, whose colour comes from the layer or the insert.
        public System.Drawing.Color ColorValue { get; }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, System.Drawing.Color.FromArgb(red, green, blue));
        // The stand-in knows the indices 256 (ByLayer) and 0 (ByBlock) only.
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new Color(colorMethod, System.Drawing.Color.Empty);
    }
}
