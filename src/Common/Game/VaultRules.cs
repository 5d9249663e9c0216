/*
 * Vault unlock rules: two rows of eight give 16 slots for 2000 fame.
 */
namespace Common.Game;

public static class VaultRules
{
    public const int SlotsPerRow = 8;
    public const int UnlockRows = 2;
    public const int UnlockSlots = SlotsPerRow * UnlockRows;
    public const int UnlockFameCost = 2000;
}
