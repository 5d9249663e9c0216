/*
 * Turns chat text with a fixed prefix into a guild invitation. TryHandleText parses the guild and
 * inviter, records a notification and calls Show on the HUD's panel, which hides any trade
 * invitation and shows the text. The guild name is the panel's only state; Accept or Decline
 * passes it to GuildState, then Hide clears it. ContainsPoint tests a point against the visible
 * panel's area.
 */
using System;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Notifications;
using RenlaLio.Ui.Components.Elements;

namespace RenlaLio.Game.Components.Guild;

public sealed class GuildInvitationPanel : Sprite
{
  private const string Prefix = "__guild_invite__|";
  public const int PanelWidth = 236;
  public const int PanelHeight = 74;
  private readonly SimpleText _label;
  private string _guildName = "";

  public GuildInvitationPanel()
  {
    Visible = false;
    MouseEnabled = true;
    var background = new NineSliceImage("Inventory/Slot", PanelWidth, PanelHeight, 64, 20, false, 0, 0, false, 1, 1f) { MouseEnabled = true };
    background.SetTint(CompactInventoryPanel.PanelAssetTint);
    AddChild(background);
    _label = RenlaLio.Screens.Components.MenuUi.Text(this, "", 118, 8, 15, 0xFFFFFFu, UiAnchor.Top, 220);
    AddChild(new GameWindowButton("Decline", 96, 30, Decline, 14, 0x9E2E2Eu, 0xC43A3Au, 0x782020u, "") { X = 12, Y = 36 });
    AddChild(new GameWindowButton("Accept", 96, 30, Accept, 14) { X = 128, Y = 36 });
  }

  public static bool TryHandleText(string text)
  {
    // Returns false only for text that is not an invitation; any text with the prefix counts as
    // handled, even if it is malformed.
    if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
    // A split limit of 2 keeps any later '|' in the inviter part: "G|A|B" gives guild "G" and
    // inviter "A|B", and each part is unescaped after the split.
    var parts = text[Prefix.Length..].Split('|', 2);
    if (parts.Length < 2) return true;
    var guildName = Uri.UnescapeDataString(parts[0]);
    var inviter = Uri.UnescapeDataString(parts[1]);
    NotificationCenterState.AddNotification(
      NotificationKind.Guild,
      "Guild invitation",
      $"{inviter} invited you to {guildName}.",
      inviter,
      guildName);
    Map.GameSprite?.Hud.GuildInvitation.Show(guildName, inviter);
    return true;
  }

  public void Show(string guildName, string inviter)
  {
    _guildName = guildName?.Trim() ?? "";
    Map.GameSprite?.Hud.TradeInvitation.Hide();
    _label.SetText($"{inviter} invited you to {_guildName}");
    // A blank guild name leaves the panel hidden, though the label text still changes.
    Visible = !string.IsNullOrWhiteSpace(_guildName);
  }

  public void Hide()
  {
    Visible = false;
    _guildName = "";
  }

  public bool ContainsPoint(float x, float y)
  {
    return Visible && x >= X && x <= X + PanelWidth && y >= Y && y <= Y + PanelHeight;
  }

  private void Accept()
  {
    // Ignores a click after Hide or when there is no guild name.
    if (!Visible || string.IsNullOrWhiteSpace(_guildName)) return;
    GuildState.JoinGuild(_guildName);
    Hide();
  }

  private void Decline()
  {
    if (!Visible || string.IsNullOrWhiteSpace(_guildName)) return;
    GuildState.DeclineInvite(_guildName);
    Hide();
  }
}
