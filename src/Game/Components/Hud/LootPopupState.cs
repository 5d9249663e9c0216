/*
 * Keeps up to four pending loot notices plus one active popup, moved along by Advance with frame
 * time. Enqueue treats a repeated EventId only as an upgrade to a higher rank, whether the event
 * is active or pending. It rejects ids held in a 64-entry ring of finished or dropped events. When
 * the queue is full, it evicts the lowest-ranked entry. Each queued entry waits CollectMs after it
 * is queued, and Advance then shows the highest-ranked entry that is ready. ContentRevision
 * increases whenever the displayed content changes.
 */
namespace RenlaLio.Game.Components.Hud;

/// <summary>
/// Visible-event queue. Equal events coalesce; unequal events are shown
/// individually and never merged numerically.
/// </summary>
public sealed class LootPopupState
{
    public const int Capacity = 4;
    public const int RememberedEvents = 64;
    public const double CollectMs = 160.0;

    private readonly LootPopupNotice[] _pending = new LootPopupNotice[Capacity];
    private readonly double[] _readyAt = new double[Capacity];
    private readonly string[] _completed = new string[RememberedEvents];
    private int _completedCursor;
    private double _clock;

    public int PendingCount { get; private set; }
    public bool IsActive { get; private set; }
    public LootPopupNotice Current { get; private set; }
    public double ElapsedMs { get; private set; }
    public int ContentRevision { get; private set; }
    public double ClockMs => _clock;

    public bool Enqueue(LootPopupNotice notice)
    {
        // Rank 0 means the rarity is not in the catalog, so such notices are never queued.
        if (string.IsNullOrEmpty(notice.EventId) || notice.Rank == 0) return false;
        // An upgrade keeps ElapsedMs, so the popup's timer continues and is now measured against
        // the new rank's duration.
        if (IsActive && Current.EventId == notice.EventId)
        {
            if (notice.Rank <= Current.Rank) return false;
            Current = notice;
            ContentRevision++;
            return true;
        }
        for (int i = 0; i < PendingCount; i++)
        {
            if (_pending[i].EventId != notice.EventId) continue;
            if (notice.Rank <= _pending[i].Rank) return false;
            // An in-place upgrade keeps the original _readyAt, so the collect window does not
            // restart.
            _pending[i] = notice;
            return true;
        }
        // Unused null slots in the ring never match, because empty ids were rejected above.
        foreach (string completed in _completed)
            if (completed == notice.EventId) return false;

        // Example: pending ranks [3,1,2,1] give worst = 1, the first lowest. A new rank-1 notice
        // is dropped, while a rank-2 notice evicts index 1, shifts the rest left and takes the
        // last slot.
        if (PendingCount == Capacity)
        {
            int worst = 0;
            for (int i = 1; i < PendingCount; i++)
                if (_pending[i].Rank < _pending[worst].Rank) worst = i;
            if (notice.Rank <= _pending[worst].Rank)
            {
                // Remembering a dropped id makes any later notice for that event be rejected, even
                // one with a higher rank.
                Remember(notice.EventId);
                return false;
            }
            Remember(_pending[worst].EventId);
            for (int i = worst; i < PendingCount - 1; i++)
            {
                _pending[i] = _pending[i + 1];
                _readyAt[i] = _readyAt[i + 1];
            }
            _pending[PendingCount - 1] = notice;
            _readyAt[PendingCount - 1] = _clock + CollectMs;
            return true;
        }

        _pending[PendingCount] = notice;
        _readyAt[PendingCount++] = _clock + CollectMs;
        return true;
    }

    public void Advance(double elapsedMs)
    {
        // Non-finite, zero or negative steps are ignored, and a single step is capped at 60
        // seconds.
        if (!double.IsFinite(elapsedMs) || elapsedMs <= 0.0) return;
        elapsedMs = Math.Min(elapsedMs, 60000.0);
        _clock += elapsedMs;

        if (IsActive)
        {
            ElapsedMs += elapsedMs;
            // Leftover time is not carried over; the next popup chosen in this same call starts at
            // ElapsedMs 0.
            if (ElapsedMs < LootPopupLayout.DurationMs(Current.Rank)) return;
            Remember(Current.EventId);
            IsActive = false;
            Current = default;
            ElapsedMs = 0.0;
        }

        int best = -1;
        for (int i = 0; i < PendingCount; i++)
        {
            // Entries still inside their collect window are skipped. The strict ">" keeps the
            // earliest index when ranks tie.
            if (_clock < _readyAt[i]) continue;
            if (best < 0 || _pending[i].Rank > _pending[best].Rank) best = i;
        }
        if (best < 0) return;

        Current = _pending[best];
        IsActive = true;
        ElapsedMs = 0.0;
        ContentRevision++;
        for (int i = best; i < PendingCount - 1; i++)
        {
            _pending[i] = _pending[i + 1];
            _readyAt[i] = _readyAt[i + 1];
        }
        // Clears the vacated last slot after the shift.
        _pending[--PendingCount] = default;
        _readyAt[PendingCount] = 0.0;
    }

    public void Reset()
    {
        Array.Clear(_pending);
        Array.Clear(_readyAt);
        // Clearing the remembered ids lets events seen before a Reset be shown again.
        Array.Clear(_completed);
        _completedCursor = 0;
        _clock = 0.0;
        PendingCount = 0;
        IsActive = false;
        Current = default;
        ElapsedMs = 0.0;
        ContentRevision++;
    }

    private void Remember(string eventId)
    {
        // Once 64 ids are stored, each new id overwrites the oldest one.
        _completed[_completedCursor] = eventId;
        _completedCursor = (_completedCursor + 1) % RememberedEvents;
    }
}
