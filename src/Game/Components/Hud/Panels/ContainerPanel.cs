/*
 * Builds a panel whose only child is an inventory grid for the given entity, passing the one-way
 * flag through and reusing the compact inventory panel's tint.
 */
using Alloy.UiLib.Extra;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Game.Objects;

namespace RenlaLio.Game.Components.Hud.Panels;

/// <summary>
/// Panel displaying a container's contents in an inventory grid,
/// tinted like the compact inventory panel.
/// </summary>
public class ContainerPanel : Panel
{
    public ContainerPanel(Entity entity, bool oneWay)
    {
        // The grid is left editable and interactive, with wearable drop mode off.
        var grid = new InventoryGrid(
            entity,
            0,
            oneWay,
            readOnly: false,
            interactive: true,
            wearableDropMode: false,
            tint: CompactInventoryPanel.PanelAssetTint
        );
        AddChild(grid);
    }
}
