/*
 * HUD panels that act on a world entity expose the target and whether they can act, try to handle
 * the interaction and report success, and can cancel pointer input.
 */
using RenlaLio.Game.Objects;

namespace RenlaLio.Game.Components.Hud.Panels;

public interface IWorldInteractionPanel
{
    Entity? InteractionTarget { get; }
    bool CanHandleInteraction { get; }

    bool TryHandleInteraction();
    void CancelPointer();
}
