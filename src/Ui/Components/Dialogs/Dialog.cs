/*
 * Lays out a fixed-width translucent box that holds a title, a message and one or two text
 * buttons, and sets the box height from the measured heights of those children. Either button runs
 * its option's callback and then sets State to Closed. The dialog never removes itself, so its
 * owner has to read State. Resize events rescale it to the stage's screen scale and center it
 * again.
 */
using System;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Ui.Components.Buttons;
using RenlaLio.Ui.Components.Elements;

namespace RenlaLio.Ui.Components.Dialogs;

/// <summary>
/// A button label with an optional action; a null callback still closes the dialog.
/// </summary>
public sealed record DialogOption(string Text, Action? Callback = null);

public class Dialog : UiElement
{
    private const int BoxWidth = 300;

    public DialogState State;

    /// <summary>Creates a confirmation dialog, optionally offering a cancel action.</summary>
    public Dialog(string title, string message, DialogOption confirm, DialogOption? cancel = null)
    {
        // The starting position is the center of a 1280 by 720 area, and OnResize replaces it.
        X = 640;
        Y = 360;

        SetAnchor(UiAnchor.CenterCenter);

        var box = new ColorRect(new ColorRectConfig
        {
            Width = BoxWidth, Height = 75,
            Color = 0x1C1C1C, Alpha = .8f,
            Anchor = UiAnchor.TopLeft
        });
        AddChild(box);

        var titleDisplay = new IconTitle(title, 24, 268, null);
        AddChild(titleDisplay);

        var text = new SimpleText(new TextConfig
        {
            Text = message, FontSize = 20, Color = 0xFFFFFF, Anchor = UiAnchor.TopCenter
        });
        box.AddChild(text);

        var confirmButton = new TextButton(new TextButtonConfig
        {
            Text = confirm.Text, FontSize = 22, Anchor = UiAnchor.BottomCenter,
            OnClicked = () =>
            {
                confirm.Callback?.Invoke();
                State = DialogState.Closed;
            }
        });
        box.AddChild(confirmButton);

        // This is computed after the children are created because it adds their measured heights.
        // For example, a title of 30, text of 24 and a button of 28 give 30+10+24+20+28+10 = 122.
        var newHeight = titleDisplay.Height + 10 + text.Height + 20 + confirmButton.Height + 10;
        box.Resize(BoxWidth, newHeight);
        titleDisplay.X = box.Width / 2;
        titleDisplay.Y = 10;

        text.X = box.Width / 2;
        // The title sits at Y 10, so the message starts 10 pixels below the title's bottom edge.
        text.Y = titleDisplay.Height + 20;

        // The buttons are bottom-anchored, so this leaves 10 pixels of padding under them.
        confirmButton.Y = box.Height - 10;

        if (cancel != null)
        {
            // With two buttons, confirm sits at three quarters of the 300-pixel width (x 225) and
            // cancel at one quarter (x 75).
            confirmButton.X = 3 * box.Width / 4;

            var cancelButton = new TextButton(new TextButtonConfig
            {
                Text = cancel.Text, FontSize = 22, Anchor = UiAnchor.BottomCenter,
                OnClicked = () =>
                {
                    cancel.Callback?.Invoke();
                    State = DialogState.Closed;
                }
            });
            box.AddChild(cancelButton);

            cancelButton.Y = box.Height - 10;
            cancelButton.X = box.Width / 4;
        }
        else
        {
            confirmButton.X = box.Width / 2;
        }
    }

    /// <summary>
    /// The dialog is anchored at its center, so half the new width and height put it in the middle
    /// of the screen.
    /// </summary>
    protected override void OnResize(ResizeEvent args)
    {
        Scale = Stage.ScreenScale;
        X = args.Width / 2;
        Y = args.Height / 2;
    }
}
