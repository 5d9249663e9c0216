// Stand-in for the engine's UI library (Alloy.UiLib.Enums), written for this project from the callers in src/.
// The enums carry the member names src/ uses, PascalCase and UPPER_CASE alike.
namespace Alloy.UiLib.Enums;

// Flags: one horizontal and one vertical edge (callers combine them, e.g. VerticalCenter | Left). An axis left out
// is centred, so Left alone is the middle of the left edge and Top alone the middle of the top edge; None is the origin.
[Flags]
public enum UiAnchor
{
    None = 0,
    Left = 1, HorizontalCenter = 2, Right = 4,
    Top = 8, VerticalCenter = 16, Bottom = 32,
    TopLeft = Top | Left, LEFT_TOP = TopLeft, NW = TopLeft,
    TopCenter = Top | HorizontalCenter, CenterTop = TopCenter, N = TopCenter,
    TopRight = Top | Right, TOP_RIGHT = TopRight, NE = TopRight,
    MiddleLeft = VerticalCenter | Left, CenterLeft = MiddleLeft, LeftCenter = MiddleLeft, CENTER_LEFT = MiddleLeft, W = MiddleLeft,
    Center = VerticalCenter | HorizontalCenter, Middle = Center, MiddleCenter = Center, CenterCenter = Center, CENTER = Center,
    MiddleRight = VerticalCenter | Right, CenterRight = MiddleRight, RightCenter = MiddleRight, E = MiddleRight,
    BottomLeft = Bottom | Left,
    BottomCenter = Bottom | HorizontalCenter,
    BottomRight = Bottom | Right,
}

public enum FontType
{
    Default, DEFAULT, Regular, Normal, Medium, Large, Bold, Default_Bold, DEFAULT_BOLD, Default_ExtraBold, BoldType,
    BoldItalic, BoldQuestUi, FallbackBold, Heading, Title, TitleBold, MyriadPro, MyriadProSemiBold, MetropolisBlack,
    OpenSans, Eighteen, Bitmap, DROID_SANS_11,
}

public enum FontFamilyType { NONE, Primary, Regular, Arial }

public enum TextureType
{
    None, NoTexture, Simple, Quad, Sprite, Tile, UiAtlas, Background, Logo, Master, MenuBackground, MenuBackground1,
    MenuBackground2, Player, CharacterPortrait, TrimmedRect,
}

[Flags]
public enum CutEdges : uint
{
    None = 0,
    TopLeft = 1,
    LeftTop = TopLeft,
    TopRight = 2,
    BottomLeft = 4,
    BottomRight = 8,
    All = 15,
}

public enum CollisionType { Bounds, Custom }

internal static class AnchorMath
{
    // Where the anchor point lies inside the element, as fractions of its width and height.
    public static (float X, float Y) Fraction(UiAnchor anchor)
    {
        if (anchor == UiAnchor.None) return (0f, 0f);
        float x = anchor.HasFlag(UiAnchor.Left) ? 0f : anchor.HasFlag(UiAnchor.Right) ? 1f : .5f;
        float y = anchor.HasFlag(UiAnchor.Top) ? 0f : anchor.HasFlag(UiAnchor.Bottom) ? 1f : .5f;
        return (x, y);
    }
}
