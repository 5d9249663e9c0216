/*
 * Builds a numbered help page from GettingStarted.Steps, plus a button that resets the current
 * account's hint. Refresh shows that button only when an account key is set.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using RenlaLio.Game.Components.Options.OptionTypes;
using RenlaLio.State;

namespace RenlaLio.Game.Components.Options;

public sealed class GettingStartedView :
    Sprite
{
    readonly Sprite _reset;
    readonly SimpleText _status;

    public GettingStartedView()
    {
        for (var i = 0; i < GettingStarted.Steps.Length; i++)
        {
            var step = GettingStarted.Steps[i];
            // Each step takes 82 px, with the title at y and the step text 33 px below it.
            var y = i * 82;
            AddChild(OptionsView.Label($"{i + 1}. {step.Title}", 0, y, 23, 0xE4ADA4));
            AddChild(new SimpleText(new() { Text = step.Text, X = 0, Y = y + 33, FontSize = 18, Color = 0xF1ECE4, OutlineThickness = 1, MaxWidth = 900 }));
        }
        AddChild(OptionsView.Label("Find this guide in Settings > Help. Hints are saved on this device.", 0, 337, 16, 0xB3ADA6));
        _reset = AddChild(OptionsView.Button("Show the Nexus hint again", 0, 376, 340, 42, () =>
        {
            GettingStarted.ResetCurrent();
            _status.SetText("The hint will return after moving in Nexus.");
        }));
        _status = AddChild(OptionsView.Label("", 356, 388, 16, 0xB3ADA6));
        Refresh();
    }

    public void Refresh()
    {
        _reset.Visible = !string.IsNullOrEmpty(GettingStarted.CurrentAccountKey);
        _status.SetText(_reset.Visible ? "Applies to this account and server." : "Log in with a character to reset the hint.");
    }
}
