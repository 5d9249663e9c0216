/*
 * Remembers, for each catalog entry, the time until which that enchant is on cooldown, and rolls
 * whether a triggered enchant fires.
 */
namespace Common.Game;

public sealed class EnchantProcState
{
    private readonly long[] _until = new long[EnchantCatalog.All.Count];

    public bool IsExpired(long now)
    {
        return _until.All(until => until <= now);
    }

    public bool TryProc(int index, long now, Random random)
    {
        var definition = EnchantCatalog.All[index];
        // A non-passive enchant fires only when it is off cooldown and a 0–99 roll is below
        // Chance, e.g. Chance 5 passes on rolls 0–4. A fire then restarts its cooldown from now.
        if (definition.Trigger == EnchantTrigger.Passive || now < _until[index] || random.Next(100) >= definition.Chance)
            return false;

        _until[index] = now + definition.CooldownMs;
        return true;
    }
}
