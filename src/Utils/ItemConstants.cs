/*
 * Item slot artwork: the empty-slot silhouette of each slot type, cell slotType of the
 * lofiInterface sheet.
 */
using Alloy.UiLib.Data;

namespace RenlaLio.Utils;

public static class ItemConstants
{
    public static TextureInfo GetSlot(int slotType) => TextureHelper.FromGameAtlas("lofiInterface", slotType);
}
