/*
 * Lets the player rename their account in a centred panel. Submit trims the input and rejects the
 * placeholder or anything under three characters locally. Otherwise it sends a ChangeName request
 * and waits for an AppResponse. While waiting, _pending blocks repeat saves and Cancel. Success
 * swaps back to a freshly built account overlay, and failure shows the server's message so the
 * player can retry.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.AppEngine;
using RenlaLio.Display;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Panels;

namespace RenlaLio.Screens.Components.Containers;

public sealed class ChangeNameContainer : Overlay {
    private const int PanelWidth = 620;
    private const int PanelHeight = 340;

    private readonly TextInput _input;
    private readonly SimpleText _result;
    /// <summary>
    /// True from the moment the request is sent until its response arrives.
    /// </summary>
    private bool _pending;

    public override bool BlurBackdrop => true;
    public override uint BackdropColor => 0x000000;
    public override float BackdropAlpha => 0.48f;

    public ChangeNameContainer() {
        SetAnchor(UiAnchor.Center);
        MenuUi.Rect(this, 0, 0, PanelWidth, PanelHeight).Alpha = 0.82f;
        AddEdges(0, 0, PanelWidth, PanelHeight);
        MenuUi.Rect(this, 1, 1, PanelWidth - 2, 3, 0xB52D2D);

        AddChild(new IconTitle("Change nickname", 28, 492) { X = 310, Y = 24 });
        // Leaving by this button releases input focus through the RemovedFromStage handler
        // registered below.
        AddChild(new TitleMenuButton("BACK", 104, 40, 18, () => OverlayManager.Set(new CurrentAccountContainer()), false, UiAnchor.Right) { X = 496, Y = 12 });
        MenuUi.Rect(this, 28, 72, PanelWidth - 56, 1, 0x3B3D43);
        MenuUi.Text(this, "3-16 letters, numbers or underscores", 30, 92, 18, 0xBFC3CA);

        AddEdges(30, 130, 560, 48);
        Sprite inputSurface = MenuUi.Rect(this, 31, 131, 558, 46);
        inputSurface.Alpha = 0.58f;
        MenuUi.Rect(this, 31, 131, 558, 3, 0xB52D2D);
        // MaxCharacters enforces the 16 upper bound from the hint. Submit checks only the lower
        // bound, so the allowed characters are not checked on the client.
        _input = new TextInput(new InputConfig {
            X = 42,
            Y = 137,
            Width = 536,
            FontSize = 22,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            DefaultText = "Nickname",
            MaxCharacters = 16,
            ShowBox = false
        });
        AddChild(_input);
        _result = new SimpleText(new TextConfig {
            X = 30,
            Y = 199,
            FontSize = 16,
            MaxWidth = 560,
            Color = 0xE5C177
        });
        AddChild(_result);

        AddChild(new TitleMenuButton("CANCEL", 150, 44, 19, () => {
            if (_pending)
                return;
            _input.UnFocus(false);
            OverlayManager.Set(new CurrentAccountContainer());
        }, true) { X = 30, Y = 270 });
        AddChild(new TitleMenuButton("SAVE", 170, 44, 19, Submit, true) { X = 420, Y = 270 });
        AddEventListener(Event.RemovedFromStage, () => _input.UnFocus(false));
    }

    private void Submit() {
        if (_pending)
            return;
        // The trimmed value is used for both the check and the request, so "  ab  " counts as 2
        // characters and is rejected.
        string name = _input.Text.Trim();
        // IsDefaultText catches the "Nickname" placeholder, which at 8 characters would otherwise
        // pass the length check.
        if (_input.IsDefaultText || name.Length < 3) {
            _result.SetText("Enter a nickname.");
            _input.Focus();
            return;
        }
        _pending = true;
        _result.SetText("Saving...");
        AddEventListener<AppResponse>(AppRequests.ChangeName(name), response => {
            // Cleared before the result is examined, so a failed attempt can be submitted again.
            _pending = false;
            if (!response.Success) {
                _result.SetText(response.Message);
                return;
            }
            _input.UnFocus(false);
            // A new CurrentAccountContainer is built here, so its constructor reads the account
            // data from GlobalData again.
            OverlayManager.Set(new CurrentAccountContainer());
        });
    }

    private void AddEdges(int x, int y, int width, int height) {
        MenuUi.Rect(this, x, y, width, 1, 0x3A3C42);
        MenuUi.Rect(this, x, y + height - 1, width, 1, 0x3A3C42);
        MenuUi.Rect(this, x, y + 1, 1, height - 2, 0x3A3C42);
        MenuUi.Rect(this, x + width - 1, y + 1, 1, height - 2, 0x3A3C42);
    }
}
