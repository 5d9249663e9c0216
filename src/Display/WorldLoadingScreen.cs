/*
 * Shows a loading overlay while the client moves between worlds, with the overlay's caption kept
 * on the best known world name. The constructor and every Update read the name through
 * GetWorldName, and Update also advances the overlay's animation by the frame's elapsed
 * milliseconds.
 */
using Alloy.Common;
using RenlaLio.Game;
using RenlaLio.Networking;
using RenlaLio.Ui.Components.Graphics;

namespace RenlaLio.Display;

/// <summary>
/// Temporary fullscreen state shown while transitioning between worlds.
/// </summary>
    public sealed class WorldLoadingScreen : Screen
{
    private readonly WorldLoadingOverlay _overlay;


    public WorldLoadingScreen()
    {
        AddChild(_overlay = new WorldLoadingOverlay("Loading world"));

        // show the best available destination world, not the previous one
        _overlay.SetWorldName(GetWorldName());
    }

    public override void Update(GameTime gameTime)
    {
        _overlay.SetWorldName(GetWorldName());
        _overlay.Animate(gameTime.ElapsedMs);
    }

    /// <summary>
    /// Takes the overlay out of this screen's children and returns the same instance to the caller.
    /// </summary>
    public WorldLoadingOverlay DetachLoadingOverlay()
    {
        RemoveChild(_overlay);
        return _overlay;
    }

    /// <summary>
    /// Checks the pending destination, then the map's display name, then its raw name, skipping
    /// blank values, and returns "Nexus" if all three are blank.
    /// </summary>
    private static string GetWorldName()
    {
        // destination map is best during travel
        if (!string.IsNullOrWhiteSpace(Client.PendingWorldName))
            return Client.PendingWorldName;

        // fallback if client is already attached
        if (!string.IsNullOrWhiteSpace(Map.DisplayName))
            return Map.DisplayName;

        if (!string.IsNullOrWhiteSpace(Map.Name))
            return Map.Name;

        return "Nexus";
    }
}
