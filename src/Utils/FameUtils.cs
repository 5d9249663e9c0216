/*
 * Fame star artwork: the star's colour steps up every ten stars, up to the sixth colour.
 */
namespace RenlaLio.Utils;

public static class FameUtils
{
    public static string StarsToTextureLookup(int stars) => $"Stars/Star{Math.Clamp(stars / 10, 0, 5)}";
}
