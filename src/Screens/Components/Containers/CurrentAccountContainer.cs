/*
 * Shows an account summary panel with the display name, the login name, buttons to change nickname
 * or log out, and the chat-service link status. Everything is built once in the constructor from
 * the AccountData and LoginData currently held in GlobalData. Nothing updates afterwards, so other
 * overlays construct a new instance to show changes. The profile and link cards share the same
 * border, surface and accent-stripe helpers.
 */
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Data;
using RenlaLio.Display;
using RenlaLio.Networking;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Panels;

namespace RenlaLio.Screens.Components.Containers;

public sealed class CurrentAccountContainer : Overlay {
    private const int PanelWidth = 620;
    private const int PanelHeight = 330;
    /// <summary>
    /// Horizontal inset for the divider and cards; 620 - 2 * 28 gives the 564 card width.
    /// </summary>
    private const int Margin = 28;

    public override bool DismissOnOutsideClick => true;
    public override bool BlurBackdrop => true;
    public override uint BackdropColor => 0x000000;
    public override float BackdropAlpha => 0.48f;

    public CurrentAccountContainer() {
        SetAnchor(UiAnchor.Center);
        AddSurface();
        AddChild(new IconTitle("Account", 32, 492) { X = 310, Y = 23 });
        AddChild(new WindowCloseButton(CloseOverlay, 48, null, false, false) { X = 564, Y = 8 });

        AccountData? account = GlobalData.Get<AccountData>();
        LoginData? login = GlobalData.Get<LoginData>();
        // A null or blank account name becomes "Guest", and a blank username falls back to the
        // display name. With neither record present, both lines show "Guest".
        string displayName = string.IsNullOrWhiteSpace(account?.Name) ? "Guest" : account.Name;
        string loginName = string.IsNullOrWhiteSpace(login?.Username) ? displayName : login.Username;
        AddProfileCard(account, displayName, loginName, Logout);
        AddDiscordCard(account);
    }

    private void AddProfileCard(AccountData? account, string displayName, string loginName, Action logoutAction) {
        AddCard(Margin, 88, 564, 112, 0xB52D2D);
        MenuUi.Rect(this, Margin + 1, 91, 5, 106, 0xB52D2D);

        MenuUi.Text(this, displayName, 56, 112, 37, maxWidth: 300);
        AddChild(new TitleMenuButton("CHANGE NICKNAME", 184, 30, 14, () => {
            // OverlayManager.Set replaces this overlay; the rename panel returns by building a new
            // account overlay.
            OverlayManager.Set(new ChangeNameContainer());
        }, false, UiAnchor.Left) { X = 396, Y = 117 });

        MenuUi.Text(this, "Signed in as " + loginName, 58, 158, 17, 0xBFC3CA, maxWidth: 300);
        AddChild(new TitleMenuButton("LOG OUT", 104, 30, 14, logoutAction, false, UiAnchor.Left) { X = 396, Y = 153 });
    }

    /// <summary>
    /// Session data is cleared first, then the overlay closes, then the title screen fades in.
    /// </summary>
    private void Logout() {
        GlobalData.Logout();
        CloseOverlay();
        ScreenManager.FadeTo(new TitleScreen());
    }

    private void AddDiscordCard(AccountData? account) {
        // Comparing with true treats a null account or a null flag as not linked.
        bool linked = account?.DiscordLinked == true;
        uint accent = linked ? 0x78C878u : 0xEB7777u;
        AddCard(Margin, 222, 564, 64, accent);
        MenuUi.Text(this, "Discord", 46, 238, 15, 0x9EA3AB, maxWidth: 160);
        MenuUi.Text(this, linked ? "Connected" : "Not connected", 46, 260, 20, linked ? 0x78C878u : 0xEB7777u, maxWidth: 170);
        // The ! holds because linked can be true only when account is non-null. There are three
        // cases: linked with an id shows the id, linked without one shows a generic line, and
        // unlinked shows the hint.
        string detail = linked && !string.IsNullOrWhiteSpace(account!.DiscordId)
            ? "Discord ID: " + account.DiscordId
            : linked ? "Discord account linked" : "Use Discord link panel to verify.";
        MenuUi.Text(this, detail, 574, 260, 15, 0xBFC3CA, UiAnchor.Right, 330);
    }

    private void AddSurface() {
        MenuUi.Rect(this, 0, 0, PanelWidth, PanelHeight).Alpha = 0.82f;
        AddEdges(0, 0, PanelWidth, PanelHeight);
        MenuUi.Rect(this, 1, 1, PanelWidth - 2, 3, 0xB52D2D);
        MenuUi.Rect(this, Margin, 70, PanelWidth - Margin * 2, 1, 0x3B3D43);
    }

    /// <summary>
    /// Draws a card: a one-pixel border, an inner surface inset by one pixel, and a 3-pixel accent
    /// stripe across the top.
    /// </summary>
    private void AddCard(int x, int y, int width, int height, uint accent) {
        AddEdges(x, y, width, height);
        Sprite surface = MenuUi.Rect(this, x + 1, y + 1, width - 2, height - 2);
        surface.Alpha = 0.58f;
        MenuUi.Rect(this, x + 1, y + 1, width - 2, 3, accent);
    }

    /// <summary>
    /// Same four-rect border as the other overlays; the sides use height - 2 so corners are not
    /// drawn twice.
    /// </summary>
    private void AddEdges(int x, int y, int width, int height) {
        MenuUi.Rect(this, x, y, width, 1, 0x3A3C42);
        MenuUi.Rect(this, x, y + height - 1, width, 1, 0x3A3C42);
        MenuUi.Rect(this, x, y + 1, 1, height - 2, 0x3A3C42);
        MenuUi.Rect(this, x + width - 1, y + 1, 1, height - 2, 0x3A3C42);
    }
}
