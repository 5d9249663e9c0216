/*
 * Holds one stored potion type's fields as parsed from a server reply.
 */
namespace RenlaLio.Game.Components.PotionStorage;

public readonly record struct PotionStorageEntry(string Key, string Name, int Count, int Capacity,
    int SellFame, int Needed, string Stat, bool Greater);
