using System;

namespace RenlaLio.Game.Components.KeyShop;

/// <summary>Wire/domain state – no packet parser or Alloy dependency.</summary>
public sealed record KeyShopOffer(
    string Id, ushort Type, string Name, int Arena, int Wave, uint Price);

/// <summary>A dungeon key owned by the player.</summary>
public sealed record OwnedDungeonKey(
    string Location, ushort Type, string Name, int Level, uint Price,
    int Affix = 0, uint RerollPrice = 0);

/// <summary>
/// Slot position paired with the key type held there.
/// </summary>
public sealed record KeyInventorySlot(int Slot, ushort Type);

/// <summary>
/// Outcome of rolling a key, including the affix it received.
/// </summary>
public sealed record KeyRollResult(
    string Id, string Location, string Name, int Level, int Affix);

/// <summary>
/// One upgrade tier with its health, damage and loot values.
/// </summary>
public sealed record KeyEnchantTier(int Level, string Name, int Hp, int Damage, int Loot);
