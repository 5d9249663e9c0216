/*
 * Shows a centred modal where the player types a code to link a Discord account. OnSubmit
 * validates the input, locks the dialog by setting _pending and disabling VERIFY, then sends
 * AppRequests.LinkDiscord and handles its AppResponse in OnVerifyResponse. While a request is
 * pending, neither the close buttons nor an outside click can dismiss the dialog. A failure
 * unlocks the dialog and shows the response message, while success closes it and fades to the
 * title screen.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

using RenlaLio.AppEngine;
using RenlaLio.Display;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Panels;

namespace RenlaLio.Screens.Components.Containers;

public sealed class VerifyContainer : Overlay
{
    private const int PanelWidth = 620;
    private const int PanelHeight = 390;

    private readonly TextInput _codeInput;
    private readonly SimpleText _result;
    private readonly TitleMenuButton _submitButton;
    /// <summary>
    /// True from a valid submit until its response arrives; it blocks both resubmission and
    /// closing.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// Set once the overlay leaves the stage and never cleared, so later submits and late responses
    /// are ignored.
    /// </summary>
    private bool _removed;

    public override bool DismissOnOutsideClick => !_pending;
    public override bool BlurBackdrop => true;
    public override uint BackdropColor => 0;
    public override float BackdropAlpha => 0.48f;

    public VerifyContainer()
    {
        SetAnchor(UiAnchor.Center);
        MenuUi.Rect(this, 0, 0, PanelWidth, PanelHeight, 0x000000).Alpha = 0.82f;
        AddEdges(0, 0, PanelWidth, PanelHeight);
        MenuUi.Rect(this, 1, 1, PanelWidth - 2, 3, 0xB52D2D);
        AddChild(new IconTitle("Verify Account", 30, 492) { X = PanelWidth / 2, Y = 24 });
        AddChild(new WindowCloseButton(CloseOverlay) { X = PanelWidth - 56, Y = 8 });
        MenuUi.Rect(this, 28, 72, PanelWidth - 56, 1, 0x3B3D43);
        MenuUi.Text(this, "CONNECT YOUR DISCORD", 48, 98, 16, 0xAEB1B8, UiAnchor.TopLeft);
        MenuUi.Text(this, "Get a code from the Link Account panel on Discord.", 48, 128,
            17, 0xBFC3CA, UiAnchor.TopLeft, 524);
        MenuUi.Text(this, "Verification code", 48, 176, 17, 0xAEB1B8, UiAnchor.TopLeft);
        AddEdges(48, 202, 524, 50);
        MenuUi.Rect(this, 49, 203, 522, 48, 0x000000).Alpha = 0.58f;
        MenuUi.Rect(this, 49, 203, 522, 3, 0xB52D2D);
        _codeInput = AddChild(new TextInput(new InputConfig
        {
            X = 60,
            Y = 211,
            Width = 500,
            FontSize = 22,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            DefaultText = "Enter your code",
            MaxCharacters = 32,
            ShowBox = false
        }));
        _result = AddChild(new SimpleText(new TextConfig
        {
            X = 48,
            Y = 271,
            FontSize = 17,
            MaxWidth = 524,
            Color = 0xEB7777,
        }));
        AddChild(new TitleMenuButton(
            "CANCEL",
            140,
            44,
            19,
            CloseOverlay,
            anchor: UiAnchor.CenterLeft)
        { X = 32, Y = PanelHeight - 24 - 44 });
        _submitButton = AddChild(new TitleMenuButton(
            "VERIFY",
            160,
            44,
            21,
            OnSubmit,
            anchor: UiAnchor.CenterRight)
        { X = PanelWidth - 32 - 160, Y = PanelHeight - 24 - 44 });
        // Runs on removal by any route, not only CloseOverlay, so focus is dropped here as well.
        AddEventListener(Event.RemovedFromStage, () =>
        {
            _removed = true;
            _codeInput.UnFocus();
        });
    }

    public override void CloseOverlay()
    {
        // OnVerifyResponse clears _pending before its success-path call, so that call gets
        // through.
        if (_pending) return;
        _codeInput.UnFocus();
        base.CloseOverlay();
    }

    private void OnSubmit()
    {
        if (_pending || _removed) return;
        string code = _codeInput.Text.Trim();
        // IsDefaultText is checked alongside the trimmed text so the placeholder state counts as
        // empty input.
        if (_codeInput.IsDefaultText || string.IsNullOrWhiteSpace(code))
        {
            _result.SetColor(0xEB7777);
            _result.SetText("Enter the verification code from Discord.");
            _codeInput.Focus();
            return;
        }

        _pending = true;
        _codeInput.UnFocus();
        _submitButton.SetEnabled(false);
        _submitButton.SetText("VERIFYING...");
        _result.SetColor(0xAEB1B8);
        _result.SetText("Connecting your Discord account...");
        // The value returned by LinkDiscord serves as the event key for the AppResponse that
        // OnVerifyResponse handles.
        AddEventListener<AppResponse>(AppRequests.LinkDiscord(code), OnVerifyResponse);
    }

    private void OnVerifyResponse(AppResponse response)
    {
        // A response that arrives after removal is dropped without touching the controls.
        if (_removed) return;
        _pending = false;
        _submitButton.SetEnabled(true);
        _submitButton.SetText("VERIFY");
        // On failure the typed code stays in the input, so the player can correct it and press
        // VERIFY again.
        if (!response.Success)
        {
            _result.SetColor(0xEB7777);
            _result.SetText(response.Message);
            return;
        }

        CloseOverlay();
        ScreenManager.FadeToScreen(new TitleScreen());
    }

    /// <summary>
    /// Draws a one-pixel outline from four rects; the side strips start at y + 1 with height - 2 so
    /// the corners are not drawn twice, e.g. the input box at 48, 202, 524, 50 gets sides spanning
    /// y 203 to 250.
    /// </summary>
    private void AddEdges(int x, int y, int width, int height)
    {
        MenuUi.Rect(this, x, y, width, 1, 0x3A3C42);
        MenuUi.Rect(this, x, y + height - 1, width, 1, 0x3A3C42);
        MenuUi.Rect(this, x, y + 1, 1, height - 2, 0x3A3C42);
        MenuUi.Rect(this, x + width - 1, y + 1, 1, height - 2, 0x3A3C42);
    }
}
