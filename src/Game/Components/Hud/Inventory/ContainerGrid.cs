/*
 * An empty sprite container with no behaviour of its own.
 */
using Alloy.UiLib.Core;

namespace RenlaLio.Game.Components.Hud.Inventory;

public class ContainerGrid : Sprite
{
    public ContainerGrid()
    {
    }
}
