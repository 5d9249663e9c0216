/*
 * Pushes the saved font choice and interface scale into the UI renderer, using two bitmap families
 * supplied once through Initialize; Apply can then run again whenever the settings change.
 */
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using Alloy.UiLib;

namespace RenlaLio.State;

/// <summary>
/// Applies the player's chosen client font and interface scale globally.
/// </summary>
public static class InterfaceAppearance
{
    private static BitmapFamily? _chronotype;
    private static BitmapFamily? _myriad;

    public static void Initialize(BitmapFamily chronotype, BitmapFamily myriad)
    {
        _chronotype = chronotype;
        _myriad = myriad;
        Apply();
    }

    public static void Apply()
    {
        if (_chronotype == null || _myriad == null) return;

        // Out-of-range choices are clamped and written back, so 5 becomes 2 (second family at
        // Large size), while 0 keeps the first family with no size override.
        int choice = Math.Clamp(Settings.InterfaceFont.Value, 0, 2);
        Settings.InterfaceFont.SetValue(choice);
        BitmapFamily family = choice == 0 ? _chronotype : _myriad;
        FontType? size = choice switch
        {
            0 => null,
            1 => FontType.Normal,
            _ => FontType.Large
        };

        UiRender.SetDefaultFont(family, size);
        UiRender.SetInterfaceScale(Settings.InterfaceScale.Value);
        // Stores the scale the renderer reports after the call, so the setting matches what is in
        // effect.
        Settings.InterfaceScale.SetValue(UiRender.InterfaceScale);
    }
}
