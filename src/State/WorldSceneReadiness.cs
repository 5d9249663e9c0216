namespace RenlaLio.State;

/// <summary>
/// Requires display to follow the player update that supplies a concrete spawn, so the
/// first drawn frame is the scene expected when the loading cover lifts.
/// </summary>
public sealed class WorldSceneReadiness
{
    private object? _updatedPlayer;

    public bool CanDisplay { get; private set; }
    public bool CanReveal { get; private set; }

    public void Begin()
    {
        _updatedPlayer = null;
        CanDisplay = false;
        CanReveal = false;
    }

    public void RecordUpdate(object? updatedPlayer, object? currentPlayer, bool knownSpawn)
    {
        // Display is allowed only when the update is for the current player and a concrete spawn
        // is known.
        var samePlayer = knownSpawn && updatedPlayer is not null && updatedPlayer == currentPlayer;
        // A new or unrelated update cancels any pending reveal until a draw confirms the matching
        // state.
        if (!samePlayer || _updatedPlayer != currentPlayer)
            CanReveal = false;
        _updatedPlayer = samePlayer ? currentPlayer : null;
        CanDisplay = samePlayer;
    }

    public void RecordDraw(object? currentPlayer, bool knownSpawn)
    {
        // A draw without a matching recorded update restarts readiness from nothing.
        if (!knownSpawn || currentPlayer is null || _updatedPlayer != currentPlayer)
        {
            Begin();
            return;
        }

        // Reveal needs both a valid update and a following draw, in that order.
        CanReveal = CanDisplay;
    }
}
