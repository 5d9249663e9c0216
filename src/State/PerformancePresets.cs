/*
 * Defines three decorative detail levels and how a chosen preset fills in the related settings.
 * Apply records the preset, derives the detail level from it and sets reduced particles, while
 * MarkCustom only records that the player left the presets. Budget turns a detail level into
 * spark, interval and aura numbers, exposed live through CurrentBudget.
 */
using Alloy.UiLib;
using Alloy.UiLib.Enums;

namespace RenlaLio.State;

/// <summary>
/// Maps a preset onto the decorative settings. The chosen frame cap and
/// directly gameplay-critical effects remain under player control.
/// </summary>
public static class PerformancePresets
{
    public readonly record struct DecorationBudget(
        int TrailSparks,
        int FountainIntervalMs,
        int AuraPoints);

    public static readonly string[] Labels = Enum.GetNames<PerformancePreset>();
    public const string PresetLabel = "Performance preset";
    public const string PresetHint = "Only decorative effects change. The FPS cap stays separate.";
    public const string DetailLabel = "Decorative effects";
    public const string DetailHint = "Fountains, cosmetic auras and particle trails.";
    public static readonly string[] DetailLabels = ["Off", "Reduced", "Full"];
    public const string GraphicsHint = "Presets reduce decoration. Hostile shots and mechanics stay visible; FPS is separate.";

    /// <summary>
    /// Detail is clamped first, so 7 yields the full budget (3, 50, 20) and -1 yields all zeros.
    /// </summary>
    public static DecorationBudget Budget(int detail) => Math.Clamp(detail, 0, 2) switch
    {
        0 => new(0, 0, 0),
        1 => new(1, 100, 10),
        _ => new(3, 50, 20)
    };

    public static DecorationBudget CurrentBudget => Budget(Settings.DecorativeDetail.Value);

    public static void Apply(PerformancePreset preset)
    {
        // Any other value, such as Custom, leaves every setting untouched.
        if (preset is not (PerformancePreset.Low or PerformancePreset.Medium or PerformancePreset.High))
            return;
        Settings.GraphicsPreset.SetValue(preset);
        // The detail level is the preset's numeric value minus one; Budget clamps it again when
        // read.
        Settings.DecorativeDetail.SetValue((int)preset - 1);
        Settings.ReducedParticles.SetValue(preset != PerformancePreset.High);
        Settings.EyeCandyParticles.SetValue(true);
    }

    public static void MarkCustom()
    {
        Settings.GraphicsPreset.SetValue(PerformancePreset.Custom);
    }
}
