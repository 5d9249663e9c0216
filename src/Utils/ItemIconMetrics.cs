/*
 * Computes small horizontal pixel offsets that centre item icons and empty gear-slot placeholders,
 * scaled from an 8-pixel base to the size the icon is drawn at. Icon types listed in one of two
 * fixed sets shift right or left by half a base pixel. Slot placeholders take a per-slot shift
 * from a lookup table. Unlisted types and slots get zero.
 */
using System.Collections.Generic;

namespace RenlaLio.Utils;

/// <summary>
/// Per-icon pixel corrections for item artwork with a non-centred bounding box.
/// </summary>
public static class ItemIconMetrics
{
    public static int GetInventoryIconOffsetX(ushort objectType, int renderedIconSize)
    {
        // Half a base pixel scaled to the drawn size; MathF.Round rounds halves to even, so a
        // 40-pixel icon gives 2.5 → 2 and a 24-pixel icon gives 1.5 → 2.
        int delta = (int)MathF.Round(renderedIconSize / 8f * 0.5f);
        // The right-shift set is checked first, so a type listed in both sets shifts right.
        if (SevenPixelWideShiftRight.Contains(objectType))
            return delta;
        if (SevenPixelWideShiftLeft.Contains(objectType))
            return -delta;
        return 0;
    }

    /// <summary>
    /// Per-gear-slot nudge for empty slot placeholders.
    /// </summary>
    public static int GetSlotPlaceholderOffsetX(int slotType, int renderedIconSize)
    {
        // Slots missing from the table get no shift.
        if (!SlotPlaceholderShiftX.TryGetValue(slotType, out float pixelsAtEightBase))
            return 0;
        // For slot 9 drawn at 40 pixels: 40 / 8 × -0.5 = -2.5, rounded to even gives -2.
        return (int)MathF.Round(renderedIconSize / 8f * pixelsAtEightBase);
    }

    /// <summary>
    /// Values are in pixels at the 8-pixel base size; negative values move left.
    /// </summary>
    private static readonly Dictionary<int, float> SlotPlaceholderShiftX = new()
    {
        [9] = -0.5f
    };

    private static readonly HashSet<ushort> SevenPixelWideShiftRight = new()
    {
        1405, 1976, 2609, 2610, 2611, 2651, 2775, 2776, 2853, 2989, 3081, 3102, 3164, 3196, 3198,
        3280, 3281, 5705, 5729, 5730, 5731, 5732, 5733, 5734, 5735, 5736, 5737, 5738, 7708,
        8262, 8263, 8264, 8265, 8266, 8267, 8268, 8270, 8278, 8342, 9054, 9085, 9661, 9990,
        23341, 25111, 28801, 28880, 32546, 32547, 32553, 32568, 32570, 32571, 32575, 32765,
        35235, 35237, 53235, 53236, 53237, 53238, 53239, 53240, 53244, 61443
    };

    private static readonly HashSet<ushort> SevenPixelWideShiftLeft = new()
    {
        283, 303, 308, 585, 591, 593, 601, 1403, 1404, 1800, 1823, 1826, 2109, 2266, 2322, 2596,
        2597, 2598, 2599, 2600, 2601, 2602, 2603, 2604, 2605, 2614, 2615, 2616, 2617, 2625, 2637,
        2638, 2639, 2743, 2744, 2745, 2746, 2747, 2748, 2749, 2750, 2751, 2752, 2753, 2754, 2755,
        2756, 2757, 2758, 2759, 2760, 2761, 2762, 2763, 2764, 2765, 2766, 2787, 2844, 2845, 2846,
        2847, 2848, 2851, 2976, 2977, 2978, 3082, 3089, 3091, 3095, 3104, 3111, 3114, 3117, 3118,
        3124, 3125, 3126, 3127, 3128, 3129, 3133, 3134, 3135, 3136, 3141, 3167, 3183, 3195,
        3274, 3275, 3277, 3279, 3284, 3285, 4252, 5072, 5137, 6209, 7758, 8165, 8261, 8288, 8341,
        8611, 8618, 8694, 9053, 9057, 9059, 9061, 10067, 10243, 10245, 19350, 21116, 23353,
        23359, 28645, 28817
    };

}
