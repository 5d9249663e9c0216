// Stand-in for the engine library's Alloy.Engine.Common.Color, written for this project from the callers in src/.
namespace Alloy.Engine.Common;

public struct Color : IEquatable<Color>
{
    public byte R;
    public byte G;
    public byte B;
    public byte A;

    public static readonly Color Black = new(0, 0, 0);
    public static readonly Color White = new(255, 255, 255);

    public Color(byte r, byte g, byte b, byte a = 255)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    // An opaque colour from 0xRRGGBB.
    public Color(uint rgb) : this((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb) { }

    public static Color FromHexRGB(uint rgb) => new(rgb);
    public static Color FromHexRGB(int rgb) => new((uint)rgb);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object obj) => obj is Color other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
}
