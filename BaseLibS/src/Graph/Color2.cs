/*
 * Packs a colour's four 8-bit channels into one unsigned integer, alpha in the top byte, then red,
 * green and blue, plus a flag that separates constructed colours from the default value. Every
 * factory goes through the private constructor, which sets the flag, so only the default struct
 * leaves it unset. The channel properties shift and truncate the packed value, and equality,
 * hashing and ToString all take the flag into account.
 */
using System;

namespace BaseLibS.Graph {
    /// <summary>
    /// An ARGB colour. Empty is a colour of its own (all channels 0, IsEmpty true), distinct from
    /// Transparent, as the callers use it for "no colour set".
    /// </summary>
    [Serializable]
    public struct Color2 : IEquatable<Color2> {
        private readonly uint argb;
        /// <summary>
        /// False only in a default-initialised struct, so uninitialised fields and array elements
        /// read as Empty.
        /// </summary>
        private readonly bool isSet;

        private Color2(uint argb) {
            this.argb = argb;
            isSet = true;
        }

        public static readonly Color2 Empty = new Color2();

        public byte A => (byte) (argb >> 24);
        public byte R => (byte) (argb >> 16);
        public byte G => (byte) (argb >> 8);
        public byte B => (byte) argb;
        public bool IsEmpty => !isSet;

        /// <summary>
        /// Reinterprets the bits without range checks, so opaque colours come out negative.
        /// FromArgb(int) turns the value back into the same channels, but always as a set colour,
        /// even for Empty's 0.
        /// </summary>
        public int ToArgb() {
            return unchecked((int) argb);
        }

        public static Color2 FromArgb(int argb) {
            return new Color2(unchecked((uint) argb));
        }

        public static Color2 FromArgb(int red, int green, int blue) {
            return FromArgb(255, red, green, blue);
        }

        /// <summary>
        /// Each channel is clamped to 0..255 before packing, e.g. FromArgb(300, -5, 128, 10) gives
        /// A 255, R 0, G 128, B 10.
        /// </summary>
        public static Color2 FromArgb(int alpha, int red, int green, int blue) {
            return new Color2(((uint) Clamp(alpha) << 24) | ((uint) Clamp(red) << 16) | ((uint) Clamp(green) << 8) |
                              (uint) Clamp(blue));
        }

        /// <summary>
        /// Takes only the red, green and blue of baseColor, so an Empty base yields a set black
        /// with the given alpha.
        /// </summary>
        public static Color2 FromArgb(int alpha, Color2 baseColor) {
            return FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B);
        }

        private static int Clamp(int x) {
            return x < 0 ? 0 : (x > 255 ? 255 : x);
        }

        /// <summary>
        /// Both fields must match, so Empty differs from FromArgb(0) although all four channels are
        /// 0 in each.
        /// </summary>
        public bool Equals(Color2 other) {
            return argb == other.argb && isSet == other.isSet;
        }

        public override bool Equals(object obj) {
            return obj is Color2 other && Equals(other);
        }

        /// <summary>
        /// Equal colours hash alike; Empty gets a fixed value, which a set colour with the same
        /// bits shares without becoming equal to it.
        /// </summary>
        public override int GetHashCode() {
            return isSet ? (int) argb : 0x7fffffff;
        }

        public static bool operator ==(Color2 a, Color2 b) {
            return a.Equals(b);
        }

        public static bool operator !=(Color2 a, Color2 b) {
            return !a.Equals(b);
        }

        public override string ToString() {
            return IsEmpty ? "Color2 [Empty]" : $"Color2 [A={A}, R={R}, G={G}, B={B}]";
        }

        /// <summary>
        /// Uses the packed value as given, without clamping, and marks it set.
        /// </summary>
        private static Color2 Named(uint argb) {
            return new Color2(argb);
        }

        /// <summary>
        /// Alpha 0, yet a set colour, so it is neither Empty nor equal to FromArgb(0).
        /// </summary>
        public static readonly Color2 Transparent = Named(0x00FFFFFF);
        public static readonly Color2 Black = Named(0xFF000000);
        public static readonly Color2 White = Named(0xFFFFFFFF);
        public static readonly Color2 WhiteSmoke = Named(0xFFF5F5F5);
        public static readonly Color2 Gainsboro = Named(0xFFDCDCDC);
        public static readonly Color2 LightGray = Named(0xFFD3D3D3);
        public static readonly Color2 Silver = Named(0xFFC0C0C0);
        public static readonly Color2 DarkGray = Named(0xFFA9A9A9);
        public static readonly Color2 Gray = Named(0xFF808080);
        public static readonly Color2 DimGray = Named(0xFF696969);
        public static readonly Color2 Red = Named(0xFFFF0000);
        public static readonly Color2 DarkRed = Named(0xFF8B0000);
        public static readonly Color2 Crimson = Named(0xFFDC143C);
        public static readonly Color2 Pink = Named(0xFFFFC0CB);
        public static readonly Color2 Magenta = Named(0xFFFF00FF);
        public static readonly Color2 Purple = Named(0xFF800080);
        public static readonly Color2 Violet = Named(0xFFEE82EE);
        public static readonly Color2 Orange = Named(0xFFFFA500);
        public static readonly Color2 DarkOrange = Named(0xFFFF8C00);
        public static readonly Color2 Yellow = Named(0xFFFFFF00);
        public static readonly Color2 Gold = Named(0xFFFFD700);
        public static readonly Color2 PaleGoldenrod = Named(0xFFEEE8AA);
        public static readonly Color2 Brown = Named(0xFFA52A2A);
        public static readonly Color2 Green = Named(0xFF008000);
        public static readonly Color2 DarkGreen = Named(0xFF006400);
        public static readonly Color2 Lime = Named(0xFF00FF00);
        public static readonly Color2 LightGreen = Named(0xFF90EE90);
        public static readonly Color2 Olive = Named(0xFF808000);
        public static readonly Color2 Teal = Named(0xFF008080);
        public static readonly Color2 Cyan = Named(0xFF00FFFF);
        public static readonly Color2 LightCyan = Named(0xFFE0FFFF);
        public static readonly Color2 Blue = Named(0xFF0000FF);
        public static readonly Color2 DarkBlue = Named(0xFF00008B);
        public static readonly Color2 Navy = Named(0xFF000080);
        public static readonly Color2 LightBlue = Named(0xFFADD8E6);
        public static readonly Color2 SkyBlue = Named(0xFF87CEEB);
        public static readonly Color2 SteelBlue = Named(0xFF4682B4);
        public static readonly Color2 PowderBlue = Named(0xFFB0E0E6);
    }
}
