/*
 * Base row for every options entry: it keeps the setting it edits and adds a label when a
 * description is given, and subclasses must supply Refresh and SetDisabled.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using RenlaLio.State.SettingTypes;

namespace RenlaLio.Game.Components.Options.OptionTypes;

public abstract class Option : Sprite
{
    public readonly ISettingType Setting;
    protected readonly SimpleText DescText;
    protected bool _disabled;

    public abstract void Refresh();
    public abstract void SetDisabled(bool val);

    protected Option(ISettingType setting, string desc, string tooltipDesc)
    {
        Setting = setting;

        // A null or empty desc leaves DescText null, so subclasses must check it before use.
        if (!string.IsNullOrEmpty(desc))
        {
            DescText = new SimpleText(new TextConfig
            {
                Text = desc,
                FontSize = 18,
                OutlineThickness = 1,
                Color = 0xDDD8D0,
                X = 128,
                Y = 8,
                MaxWidth = 290
            });

            AddChild(DescText);
        }
    }
}
