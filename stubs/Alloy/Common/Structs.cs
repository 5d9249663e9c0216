// Stand-in for the engine library's Alloy.Common.Structs, written for this project from the callers in src/.
// There are no texture sheets here: the atlas answers every sheet and index with the same blank region.
using OpenTK.Mathematics;

namespace Alloy.Common.Structs;

// A region of a texture sheet: U, V, W, H in normalised sheet coordinates.
public struct AtlasData : IEquatable<AtlasData>
{
    public float U;
    public float V;
    public float W;
    public float H;
    public int SheetWidth;
    public int SheetHeight;

    public AtlasData(float u, float v, float w, float h, int sheetWidth, int sheetHeight)
    {
        U = u;
        V = v;
        W = w;
        H = h;
        SheetWidth = sheetWidth;
        SheetHeight = sheetHeight;
    }

    // Size in sheet pixels.
    public readonly int RawW() => (int)MathF.Round(W * SheetWidth);
    public readonly int RawH() => (int)MathF.Round(H * SheetHeight);

    // Trims the given number of pixels from every side.
    public void RemovePadding(uint pixels)
    {
        if (SheetWidth <= 0 || SheetHeight <= 0)
            return;
        float px = (float)pixels / SheetWidth, py = (float)pixels / SheetHeight;
        U += px;
        V += py;
        W -= 2 * px;
        H -= 2 * py;
    }

    // (U, V, W, H); flipNY flips the region vertically.
    public readonly Vector4 ToVector4(bool flipNY = false) => flipNY ? new Vector4(U, V + H, W, -H) : new Vector4(U, V, W, H);

    public static bool operator ==(AtlasData a, AtlasData b) => a.Equals(b);
    public static bool operator !=(AtlasData a, AtlasData b) => !a.Equals(b);
    public readonly bool Equals(AtlasData other) => U == other.U && V == other.V && W == other.W && H == other.H &&
        SheetWidth == other.SheetWidth && SheetHeight == other.SheetHeight;
    public override readonly bool Equals(object obj) => obj is AtlasData other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(U, V, W, H, SheetWidth, SheetHeight);
}

// A glyph box: corner (X0, Y0) to corner (X1, Y1).
public struct GlyphData
{
    public float X0;
    public float Y0;
    public float X1;
    public float Y1;

    public GlyphData(float x0, float y0, float x1, float y1)
    {
        X0 = x0;
        Y0 = y0;
        X1 = x1;
        Y1 = y1;
    }

    public readonly Vector4 ToVector4() => new(X0, Y0, X1 - X0, Y1 - Y0);
}

public class Atlas
{
    private const int SheetSize = 1024;
    private const int RegionSize = 10;

    // The blank region: a 10x10 pixel cell (8x8 inside its padding) at the corner of a blank sheet.
    private static readonly AtlasData Blank = new(0f, 0f, (float)RegionSize / SheetSize, (float)RegionSize / SheetSize, SheetSize, SheetSize);

    public AtlasData GetAtlasData(string file, int index) => Blank;

    // The whole sheet: one blank region.
    public AtlasData[] GetAtlasData(string file) => [Blank];
}
