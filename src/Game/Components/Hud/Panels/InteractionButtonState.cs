/*
 * Visual states of an interaction button, with Disabled at 0.
 */
namespace RenlaLio.Game.Components.Hud.Panels;

public enum InteractionButtonState
{
    Disabled,
    Normal,
    Hover,
    Pressed
}
