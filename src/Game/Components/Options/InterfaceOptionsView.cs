/*
 * Lets the player pick one of three interface fonts from clickable cards and set the interface
 * scale with a slider. A card click stores the font index in Settings, applies it at once, saves,
 * and re-marks the selected card. The slider and the reset button change the scale through
 * UiRender.SetInterfaceScale. Refresh rebuilds the marks and the slider from Settings.
 */
using Alloy.UiLib;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using RenlaLio.Game.Components.Options.OptionTypes;
using RenlaLio.State;

namespace RenlaLio.Game.Components.Options;

public sealed class InterfaceOptionsView :
    Sprite
{
    readonly SliderOption _scale;
    /// <summary>
    /// Sized to match the three font names. Index i is the card for font value i.
    /// </summary>
    readonly ColorRect[] _selected = new ColorRect[3];
    readonly SimpleText[] _status = new SimpleText[3];

    public InterfaceOptionsView()
    {
        AddChild(OptionsView.Label("UI FONT", 0, 0, 16, 0xCDBFAD));
        string[] names = ["Chronotype", "Myriad Pro Bold", "Myriad Roman"], descriptions = ["Original pixel font", "Bold and clear", "Clean and readable"];
        for (var i = 0; i < names.Length; i++)
        {
            // Copies the loop index, because a for-loop variable is shared by every closure
            // created in the loop.
            var choice = i;
            var card = new Sprite { X = i * 310, Y = 34, MouseEnabled = true };
            card.AddChild(new ColorRect(new() { Width = 294, Height = 110, Color = 0x27272A }));
            _selected[i] = card.AddChild(new ColorRect(new() { Width = 294, Height = 3, Color = 0xD3796D }));
            card.AddChild(OptionsView.Label(names[i], 18, 19, 23, 0xF1ECE4));
            card.AddChild(OptionsView.Label(descriptions[i], 18, 53, 16, 0xAFAAA3));
            _status[i] = card.AddChild(OptionsView.Label("Select", 18, 82, 14, 0xDFB875));
            card.AddEventListener(MouseEvent.LeftClick, (Event args) =>
            {
                // Stopping propagation keeps the click from reaching listeners on parent sprites.
                args.StopImmediatePropagation();
                Settings.InterfaceFont.SetValue(choice);
                InterfaceAppearance.Apply();
                Settings.SaveSettings();
                Refresh();
            });
            AddChild(card);
        }
        AddChild(new ColorRect(new() { Y = 166, Width = 914, Height = 104, Color = 0x2E2E31 }));
        AddChild(OptionsView.Label("PREVIEW", 18, 181, 13, 0xCDBFAD));
        AddChild(OptionsView.Label("The Realm awaits.  0123456789", 18, 206, 30, 0xF1ECE4));
        // The slider range of 0.75 to 1.25 matches the 75% and 125% labels. Moving the slider
        // applies the scale immediately.
        _scale = AddChild(new SliderOption(Settings.InterfaceScale, "UI SCALE", value =>
        {
            Settings.InterfaceScale.SetValue(value);
            UiRender.SetInterfaceScale(value);
            Stage?.DispatchEvent(new ResizeEvent(ResizeEvent.Resize, Stage.StageWidth, Stage.StageHeight));
        }, 0.75f, 1.25f) { Y = 304 });
        AddChild(OptionsView.Label("75%", 0, 374, 14, 0xAAA39A));
        AddChild(OptionsView.Label("125%", 306, 374, 14, 0xAAA39A));
        AddChild(OptionsView.Label("HUD size updates live. Large windows stay within the screen.", 0, 413, 17, 0xB3ADA6));
        AddChild(OptionsView.Button("Reset size", 714, 318, 200, 42, () =>
        {
            // Resets to 1, the middle of the slider range, then saves and syncs the slider through
            // Refresh.
            Settings.InterfaceScale.SetValue(1);
            UiRender.SetInterfaceScale(1);
            Stage?.DispatchEvent(new ResizeEvent(ResizeEvent.Resize, Stage.StageWidth, Stage.StageHeight));
            Settings.SaveSettings();
            Refresh();
        }));
        Refresh();
    }

    public void Refresh()
    {
        for (var i = 0; i < _selected.Length; i++)
        {
            var selected = Settings.InterfaceFont.Value == i;
            _selected[i].Visible = selected;
            _status[i].SetText(selected ? "Selected" : "Select");
        }
        _scale.Refresh();
    }
}
