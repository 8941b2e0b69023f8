// Stand-in for WPF's System.Windows.Media.Colors and Color, which are not here: the named colours
// as static properties, their values taken from System.Drawing's table of the same names.
using System.Runtime.CompilerServices;

namespace System.Windows.Media
{
    public struct Color
    {
        /// <summary>
        /// Here A, R, G and B are public fields. WPF's Color has them as properties and also has
        /// scRGB values and equality and arithmetic operators, which this stub leaves out.
        /// </summary>
        public byte A, R, G, B;

        // As WPF writes it: #AARRGGBB.
        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class Colors
    {
        static Color Named([CallerMemberName] string name = null)
        {
            System.Drawing.Color c = System.Drawing.Color.FromName(name);
            return new Color { A = c.A, R = c.R, G = c.G, B = c.B };
        }

        public static Color Transparent => Named();
        public static Color AliceBlue => Named();
        public static Color AntiqueWhite => Named();
        public static Color Aqua => Named();
        public static Color Aquamarine => Named();
        public static Color Azure => Named();
        public static Color Beige => Named();
        public static Color Bisque => Named();
        public static Color Black => Named();
        public static Color BlanchedAlmond => Named();
        public static Color Blue => Named();
        public static Color BlueViolet => Named();
        public static Color Brown => Named();
        public static Color BurlyWood => Named();
        public static Color CadetBlue => Named();
        public static Color Chartreuse => Named();
        public static Color Chocolate => Named();
        public static Color Coral => Named();
        public static Color CornflowerBlue => Named();
        public static Color Cornsilk => Named();
        public static Color Crimson => Named();
        public static Color Cyan => Named();
        public static Color DarkBlue => Named();
        public static Color DarkCyan => Named();
        public static Color DarkGoldenrod => Named();
        public static Color DarkGray => Named();
        public static Color DarkGreen => Named();
        public static Color DarkKhaki => Named();
        public static Color DarkMagenta => Named();
        public static Color DarkOliveGreen => Named();
        public static Color DarkOrange => Named();
        public static Color DarkOrchid => Named();
        public static Color DarkRed => Named();
        public static Color DarkSalmon => Named();
        public static Color DarkSeaGreen => Named();
        public static Color DarkSlateBlue => Named();
        public static Color DarkSlateGray => Named();
        public static Color DarkTurquoise => Named();
        public static Color DarkViolet => Named();
        public static Color DeepPink => Named();
        public static Color DeepSkyBlue => Named();
        public static Color DimGray => Named();
        public static Color DodgerBlue => Named();
        public static Color Firebrick => Named();
        public static Color FloralWhite => Named();
        public static Color ForestGreen => Named();
        public static Color Fuchsia => Named();
        public static Color Gainsboro => Named();
        public static Color GhostWhite => Named();
        public static Color Gold => Named();
        public static Color Goldenrod => Named();
        public static Color Gray => Named();
        public static Color Green => Named();
        public static Color GreenYellow => Named();
        public static Color Honeydew => Named();
        public static Color HotPink => Named();
        public static Color IndianRed => Named();
        public static Color Indigo => Named();
        public static Color Ivory => Named();
        public static Color Khaki => Named();
        public static Color Lavender => Named();
        public static Color LavenderBlush => Named();
        public static Color LawnGreen => Named();
        public static Color LemonChiffon => Named();
        public static Color LightBlue => Named();
        public static Color LightCoral => Named();
        public static Color LightCyan => Named();
        public static Color LightGoldenrodYellow => Named();
        public static Color LightGray => Named();
        public static Color LightGreen => Named();
        public static Color LightPink => Named();
        public static Color LightSalmon => Named();
        public static Color LightSeaGreen => Named();
        public static Color LightSkyBlue => Named();
        public static Color LightSlateGray => Named();
        public static Color LightSteelBlue => Named();
        public static Color LightYellow => Named();
        public static Color Lime => Named();
        public static Color LimeGreen => Named();
        public static Color Linen => Named();
        public static Color Magenta => Named();
        public static Color Maroon => Named();
        public static Color MediumAquamarine => Named();
        public static Color MediumBlue => Named();
        public static Color MediumOrchid => Named();
        public static Color MediumPurple => Named();
        public static Color MediumSeaGreen => Named();
        public static Color MediumSlateBlue => Named();
        public static Color MediumSpringGreen => Named();
        public static Color MediumTurquoise => Named();
        public static Color MediumVioletRed => Named();
        public static Color MidnightBlue => Named();
        public static Color MintCream => Named();
        public static Color MistyRose => Named();
        public static Color Moccasin => Named();
        public static Color NavajoWhite => Named();
        public static Color Navy => Named();
        public static Color OldLace => Named();
        public static Color Olive => Named();
        public static Color OliveDrab => Named();
        public static Color Orange => Named();
        public static Color OrangeRed => Named();
        public static Color Orchid => Named();
        public static Color PaleGoldenrod => Named();
        public static Color PaleGreen => Named();
        public static Color PaleTurquoise => Named();
        public static Color PaleVioletRed => Named();
        public static Color PapayaWhip => Named();
        public static Color PeachPuff => Named();
        public static Color Peru => Named();
        public static Color Pink => Named();
        public static Color Plum => Named();
        public static Color PowderBlue => Named();
        public static Color Purple => Named();
        public static Color Red => Named();
        public static Color RosyBrown => Named();
        public static Color RoyalBlue => Named();
        public static Color SaddleBrown => Named();
        public static Color Salmon => Named();
        public static Color SandyBrown => Named();
        public static Color SeaGreen => Named();
        public static Color SeaShell => Named();
        public static Color Sienna => Named();
        public static Color Silver => Named();
        public static Color SkyBlue => Named();
        public static Color SlateBlue => Named();
        public static Color SlateGray => Named();
        public static Color Snow => Named();
        public static Color SpringGreen => Named();
        public static Color SteelBlue => Named();
        public static Color Tan => Named();
        public static Color Teal => Named();
        public static Color Thistle => Named();
        public static Color Tomato => Named();
        public static Color Turquoise => Named();
        public static Color Violet => Named();
        public static Color Wheat => Named();
        public static Color White => Named();
        public static Color WhiteSmoke => Named();
        public static Color Yellow => Named();
        public static Color YellowGreen => Named();
    }
}
