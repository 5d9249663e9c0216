/*
 * The screen of the world: the game sprite with the HUD over the world. Entering it connects to
 * the game server (Client.Connect sends Hello; the map's Init then loads the selected character or
 * creates one of GlobalData.CharacterType) and covers the screen with the world loading cover.
 * Each frame Update handles the packets received since the last frame (Client.Update, which runs
 * each packet's Handle and so changes the Map), updates the Map and lifts the cover once the
 * local player's first update has been drawn; Draw fills the Map's vertex list. A world change
 * (Reconnect) puts the cover back until the new world is drawn. Leaving the screen closes the
 * connection.
 */
using Alloy.Common;
using Alloy.UiLib.Core;
using RenlaLio.Display;
using RenlaLio.Game.Components;
using RenlaLio.Networking;
using RenlaLio.State;
using RenlaLio.Ui.Components.Graphics;

namespace RenlaLio.Game;

public sealed class GameScreen : Screen
{
    private readonly GameSprite _sprite;
    private readonly WorldTransitionState _transition = new();
    private WorldLoadingOverlay _cover;

    public GameScreen()
    {
        Map.Clear();
        _sprite = AddChild(new GameSprite());
        ScreenManager.CoverWorldTransition();
        _transition.Begin(true);
        Client.Connect();
    }

    public override void Update(GameTime gameTime)
    {
        Client.Update();
        Map.Update(gameTime);
        UpdateCover(gameTime.ElapsedMs);
    }

    public override void Draw(GameTime gameTime)
    {
        Map.Draw();
    }

    /// <summary>
    /// The loading cover stays while the new world is not drawn; once the local player's update
    /// has been followed by a draw, the cover is taken over from the screen manager and faded
    /// out, and the HUD plays its intro.
    /// </summary>
    private void UpdateCover(double elapsedMs)
    {
        if (ScreenManager.WorldCover != null && (!_transition.IsActive || _cover != null))
        {
            // A new world change while the old cover is still fading: start again under the new
            // cover.
            RemoveCover();
            Map.SceneReadiness.Begin();
            _transition.Begin(true);
        }

        if (!_transition.IsActive)
            return;

        _transition.Advance(elapsedMs, Map.SceneReadiness.CanReveal, EncounterPresentation.IsCinematic);
        if (_transition.IsRevealing && _cover == null)
        {
            _cover = ScreenManager.TakeWorldCover();
            if (_cover != null) AddChild(_cover);
            _sprite.PlayIntro();
        }

        if (_cover != null) _cover.Alpha = _transition.CoverAlpha;
        if (!_transition.IsActive) RemoveCover();
    }

    private void RemoveCover()
    {
        if (_cover != null && _cover.Parent == this) RemoveChild(_cover);
        _cover = null;
    }

    protected override void OnRemovedFromStage()
    {
        Client.Disconnect();
        if (Map.GameSprite == _sprite) Map.GameSprite = null;
        Map.Clear();
    }
}
