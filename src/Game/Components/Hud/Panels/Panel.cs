/*
 * Base of the HUD panels: a mouse-enabled sprite that keeps clicks on it from reaching the world.
 */
using Alloy.UiLib.Core;

namespace RenlaLio.Game.Components.Hud.Panels;

public class Panel : Sprite
{
    public Panel()
    {
        MouseEnabled = true;
    }
}
