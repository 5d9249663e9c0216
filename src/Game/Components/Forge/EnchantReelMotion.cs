/*
 * Maps elapsed reel time to rows travelled, easing from 0 up to 28 rows at Duration and holding
 * there.
 */
namespace RenlaLio.Game.Components.Forge;

public static class EnchantReelMotion
{
    public const float Duration = 4.2f;
    public const int Rows = 28;

    public static float Travel(float elapsed)
    {
        float normalized = Math.Clamp(elapsed / Duration, 0, 1);
        // The curve's slope is 1 - cos(Tau*n), which is zero at both ends. It returns 0 at n = 0,
        // 14 at n = 0.5 and 28 at n = 1.
        return Rows * (normalized - MathF.Sin(normalized * MathF.Tau) / MathF.Tau);
    }
}
