/*
 * Pooled objects clear their state through Reset, and IsInPool records whether the pool currently
 * holds them.
 */
namespace RenlaLio.Game.Objects;

public interface IResettable
{
    void Reset();
    bool IsInPool { get; set; }
}
