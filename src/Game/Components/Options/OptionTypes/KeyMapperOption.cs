/*
 * Wraps a key-capture box in an option row. When the box reports a new key, any other input
 * setting bound to that key is set to Scancode.Unknown, the options refresh signal is dispatched
 * and the settings are saved.
 */
using RenlaLio.Game.Components.Options.Ui;
using RenlaLio.State;
using RenlaLio.State.SettingTypes;

namespace RenlaLio.Game.Components.Options.OptionTypes;

public class KeyMapperOption : Option
{
    private readonly KeyCodeBox _keyCodeBox;

    public KeyMapperOption(InputSetting setting, string desc, string tooltipDesc) : base(setting, desc, tooltipDesc)
    {
        _keyCodeBox = new KeyCodeBox(setting, OnKeyCodeChange);
        AddChild(_keyCodeBox);
    }

    public bool Waiting => _keyCodeBox.Waiting;

    public override void Refresh()
    {
        _keyCodeBox.SetValue(Setting as InputSetting);
    }

    public override void SetDisabled(bool val)
    {
        _disabled = val;
    }

    private void OnKeyCodeChange()
    {
        foreach (var input in Settings.Inputs)
        {
            // The setting just rebound is skipped by reference so it keeps its new key.
            if (input == Setting)
                continue;

            if (input.Key == _keyCodeBox.Value.Key)
                input.Set(OpenTK.Platform.Scancode.Unknown);
        }

        OptionsView.RefreshOptions.Dispatch();

        Settings.SaveSettings();
    }
}
