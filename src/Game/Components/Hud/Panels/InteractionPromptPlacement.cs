/*
 * A screen rectangle in whole pixels: where an interaction prompt or a world label sits. Fractional
 * sizes round up so the rectangle never comes out smaller than what it covers.
 */
namespace RenlaLio.Game.Components.Hud.Panels;

public readonly record struct InteractionPromptPlacement(int X, int Y, int Width, int Height)
{
    public InteractionPromptPlacement(int x, int y, float width, float height)
        : this(x, y, (int)MathF.Ceiling(width), (int)MathF.Ceiling(height))
    {
    }
}
