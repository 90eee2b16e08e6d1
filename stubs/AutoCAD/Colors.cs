// Stand-in for the AutoCAD host: entity colours.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByBlock = 193,
        ByLayer = 192,
        ByColor = 194,
        ByAci = 195
    }

    public sealed class Color
    {
        private Color(ColorMethod method, short index, byte red, byte green, byte blue)
        {
            ColorMethod = method;
            ColorIndex = index;
            Red = red;
            Green = green;
            Blue = blue;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        public static Color FromColorIndex(ColorMethod method, short index) => new Color(method, index, 0, 0, 0);

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, -1, red, green, blue);
    }
}
