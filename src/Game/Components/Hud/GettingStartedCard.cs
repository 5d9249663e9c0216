/*
 * Builds a hidden getting-started card with a help button and a dismiss button. Each Update call
 * shows or hides it for the local player's account. Movement reported through NotifyMovement while
 * in the nexus feeds into that decision. The dismissal setting is re-parsed only when its stored
 * value or the account changes. ContainsPoint lets callers hit-test the card only while it is
 * shown.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using RenlaLio;
using RenlaLio.Display;
using RenlaLio.Game;
using RenlaLio.Game.Components.Options;
using RenlaLio.State;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Hud;

public sealed class GettingStartedCard : Sprite
{
    public const int CardWidth = 424;
    public const int CardHeight = 206;

    /// <summary>
    /// Set only while in the nexus, never cleared here, and kept across account changes.
    /// </summary>
    private bool _moved;
    private int _accountId;
    private string _accountKey = "";
    /// <summary>
    /// Cached copy of the stored dismissals; null forces the next Update to re-read them.
    /// </summary>
    private string _saved;
    private bool _dismissed;

    public GettingStartedCard()
    {
        AddChild(new ColorRect(new ColorRectConfig
        {
            Width = CardWidth, Height = CardHeight,
            Color = 0x17171Bu, Alpha = 0.96f
        }));
        AddChild(new ColorRect(new ColorRectConfig
        {
            Width = 3, Height = CardHeight, Color = 0xD77C70u
        }));
        AddChild(OptionsView.Label("Getting started", 16, 12, 24, 0xE4ADA4u));
        // GettingStarted.CardLines must have at least three entries.
        AddChild(OptionsView.Label(GettingStarted.CardLines[0], 16, 50, 17, 0xF1ECE4u));
        AddChild(OptionsView.Label(GettingStarted.CardLines[1], 16, 76, 17, 0xF1ECE4u));
        AddChild(OptionsView.Label(GettingStarted.CardLines[2], 16, 102, 17, 0xF1ECE4u));
        AddChild(OptionsView.Label("Find this guide in Settings > Help.", 16, 132, 15,
            0xB3ADA6u));

        // Drops manual focus and clears game input before opening the options overlay on its Help
        // page.
        AddChild(OptionsView.Button("Help", 16, 162, 120, 32, () =>
        {
            UserInput.SetManualFocus(false);
            Map.GameSprite?.UserInput.ClearInput();
            OverlayManager.Set(new OptionsView("Help"));
        }, false));
        AddChild(OptionsView.Button("Got it", 220, 162, 188, 32, GettingStarted.DismissCurrent,
            primary: true));
        // Stays hidden until Update decides otherwise.
        Visible = false;
    }

    // Called on local player movement.
    public void NotifyMovement()
    {
        if (GameSprite.IsNexus()) _moved = true;
    }

    public void Update()
    {
        var local = Map.LocalPlayer;
        if (local == null) { Visible = false; return; }
        // On an account switch, the key is refreshed and the cache is cleared so the dismissal
        // check runs again for the new account.
        if (_accountId != local.AccountId)
        {
            _accountId = local.AccountId;
            _accountKey = GettingStarted.CurrentAccountKey;
            _saved = null;
        }
        // Re-read the dismissals only when the stored value changes.
        if (_saved != Settings.GettingStartedDismissals.Value)
        {
            _saved = Settings.GettingStartedDismissals.Value;
            _dismissed = GettingStarted.IsDismissed(_saved, _accountKey);
        }
        // A missing GameSprite counts as no full-screen UI being open.
        var blocked = OverlayManager.IsOpen || (Map.GameSprite?.IsFullScreenUiOpen ?? false)
            || EncounterPresentation.IsCinematic;
        Visible = GettingStarted.ShouldOffer(local.AccountRank, local.AccountId, _moved,
            GameSprite.IsNexus(), blocked, _dismissed);
    }

    /// <summary>
    /// Hit test with inclusive edges against the fixed card size, measured from X and Y.
    /// </summary>
    public bool ContainsPoint(float x, float y)
        => Visible && x >= X && x <= X + CardWidth && y >= Y && y <= Y + CardHeight;
}
