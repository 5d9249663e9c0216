/*
 * Ascension aura detail levels: Minimal at 0, then Reduced and Full.
 */
namespace Common.Game;

public enum AscendencyAuraDetail
{
    Minimal,
    Reduced,
    Full,
}
