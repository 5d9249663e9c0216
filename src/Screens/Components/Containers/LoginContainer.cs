/*
 * Shows a centred modal with the account name and password. OnSubmit refuses an empty field with
 * its own message, locks the dialog while the login request is pending and shows the server's
 * message on failure. A successful login is kept in GlobalData by AppRequests.Login, saved through
 * Settings.SaveLocalAccount, announced to listeners with LoginEvent, and closes the dialog. A saved
 * account name fills the name field.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

using RenlaLio.AppEngine;
using RenlaLio.Data;
using RenlaLio.State;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Panels;

namespace RenlaLio.Screens.Components.Containers;

public sealed class LoginContainer : Overlay
{
    /// <summary>
    /// Event type dispatched on this overlay after a successful login.
    /// </summary>
    public const string LoginEvent = "login";

    private const int PanelWidth = 620;
    private const int PanelHeight = 400;

    private readonly TextInput _username;
    private readonly TextInput _password;
    private readonly SimpleText _result;
    private readonly TitleMenuButton _submitButton;
    /// <summary>
    /// True from a valid submit until the response arrives. While it is set, submits are ignored
    /// and no close route works.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// Set once the overlay leaves the stage. After that, late responses are dropped and submits do
    /// nothing.
    /// </summary>
    private bool _removed;

    public override bool DismissOnOutsideClick => !_pending;
    public override bool BlurBackdrop => true;
    public override uint BackdropColor => 0;
    public override float BackdropAlpha => 0.48f;

    public LoginContainer()
    {
        SetAnchor(UiAnchor.Center);
        MenuUi.Rect(this, 0, 0, PanelWidth, PanelHeight).Alpha = 0.82f;
        AddEdges(0, 0, PanelWidth, PanelHeight);
        MenuUi.Rect(this, 1, 1, PanelWidth - 2, 3, 0xB52D2D);
        AddChild(new IconTitle("Log In", 30, 492) { X = PanelWidth / 2, Y = 24 });
        AddChild(new WindowCloseButton(CloseOverlay) { X = PanelWidth - 56, Y = 8 });
        MenuUi.Rect(this, 28, 72, PanelWidth - 56, 1, 0x3B3D43);
        MenuUi.Text(this, "A new account name makes a new account.", 48, 88, 16, 0xBFC3CA, UiAnchor.TopLeft, 524);

        MenuUi.Text(this, "Account name", 48, 118, 17, 0xAEB1B8, UiAnchor.TopLeft);
        _username = AddInput(144, "Enter your account name", 64);
        MenuUi.Text(this, "Password", 48, 206, 17, 0xAEB1B8, UiAnchor.TopLeft);
        _password = AddInput(232, "Enter your password", 64);
        // Pre-fills the name only when stored LoginData has a non-empty Username. Otherwise the
        // placeholder stays.
        if (GlobalData.Get<LoginData>() is { Username.Length: > 0 } saved)
            _username.SetText(saved.Username);

        _result = AddChild(new SimpleText(new TextConfig
        {
            X = 48,
            Y = 294,
            FontSize = 17,
            MaxWidth = 524,
            Color = 0xEB7777,
        }));
        AddChild(new TitleMenuButton("CANCEL", 140, 44, 19, CloseOverlay, anchor: UiAnchor.CenterLeft)
            { X = 32, Y = PanelHeight - 24 - 44 });
        _submitButton = AddChild(new TitleMenuButton("LOGIN", 160, 44, 21, OnSubmit, anchor: UiAnchor.CenterRight)
            { X = PanelWidth - 32 - 160, Y = PanelHeight - 24 - 44 });
        // Releases focus from both inputs however the overlay left the stage.
        AddEventListener(Event.RemovedFromStage, () =>
        {
            _removed = true;
            _username.UnFocus();
            _password.UnFocus();
        });
    }

    /// <summary>
    /// Cancel and the close button both call this, so the check blocks them too while a request is
    /// pending.
    /// </summary>
    public override void CloseOverlay()
    {
        if (_pending) return;
        base.CloseOverlay();
    }

    private TextInput AddInput(int y, string placeholder, int maxCharacters)
    {
        AddEdges(48, y, 524, 46);
        MenuUi.Rect(this, 49, y + 1, 522, 44, 0x000000).Alpha = 0.58f;
        MenuUi.Rect(this, 49, y + 1, 522, 3, 0xB52D2D);
        return AddChild(new TextInput(new InputConfig
        {
            X = 60,
            Y = y + 8,
            Width = 500,
            FontSize = 22,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            DefaultText = placeholder,
            MaxCharacters = maxCharacters,
            ShowBox = false
        }));
    }

    private void OnSubmit()
    {
        if (_pending || _removed) return;
        // IsDefaultText means the placeholder is showing, which counts as empty. The name is
        // trimmed, but the password is sent exactly as typed.
        string username = _username.IsDefaultText ? "" : _username.Text.Trim();
        string password = _password.IsDefaultText ? "" : _password.Text;
        // The name is checked first: when both fields are empty, the message asks for the account
        // name and focuses that field.
        if (username.Length == 0 || password.Length == 0)
        {
            _result.SetColor(0xEB7777);
            _result.SetText(username.Length == 0 ? "Enter your account name." : "Enter your password.");
            (username.Length == 0 ? _username : _password).Focus();
            return;
        }

        _pending = true;
        _username.UnFocus(false);
        _password.UnFocus(false);
        _submitButton.SetEnabled(false);
        _submitButton.SetText("LOGGING IN...");
        _result.SetColor(0xAEB1B8);
        _result.SetText("Logging in...");
        // OnLoginResponse is registered on whatever AppRequests.Login returns and runs with its
        // AppResponse.
        AddEventListener<AppResponse>(AppRequests.Login(username, password), OnLoginResponse);
    }

    private void OnLoginResponse(AppResponse response)
    {
        // A response that arrives after removal changes nothing.
        if (_removed) return;
        // The button is restored before the result is checked, so a failure leaves the form ready
        // to retry with the server's message shown.
        _pending = false;
        _submitButton.SetEnabled(true);
        _submitButton.SetText("LOGIN");
        if (!response.Success)
        {
            _result.SetColor(0xEB7777);
            _result.SetText(response.Message);
            return;
        }

        // Saving and dispatching happen before closing. _pending is already false here, so
        // CloseOverlay is not refused.
        Settings.SaveLocalAccount();
        DispatchEvent(new Event(LoginEvent));
        CloseOverlay();
    }

    /// <summary>
    /// Draws a 1-pixel border as four rects: top and bottom span the full width, left and right
    /// skip the corner pixels already drawn.
    /// </summary>
    private void AddEdges(int x, int y, int width, int height)
    {
        MenuUi.Rect(this, x, y, width, 1, 0x3A3C42);
        MenuUi.Rect(this, x, y + height - 1, width, 1, 0x3A3C42);
        MenuUi.Rect(this, x, y + 1, 1, height - 2, 0x3A3C42);
        MenuUi.Rect(this, x + width - 1, y + 1, 1, height - 2, 0x3A3C42);
    }
}
