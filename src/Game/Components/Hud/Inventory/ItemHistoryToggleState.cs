/*
 * Holds the hover target and the expanded flag for a key-driven item-history toggle. Hover and
 * Leave reset the flag whenever the target changes. Press flips the flag only on the first press
 * of a hold, and Release ends the hold.
 */
using System.Globalization;

namespace RenlaLio.Game.Components.Hud.Inventory;

public sealed class ItemHistoryToggleState
{
    private bool _keyHeld;

    public object? Target { get; private set; }
    public bool Expanded { get; private set; }

    public void Hover(object target) { if (Target == target) return; Target = target; Expanded = false; }
    public void Leave(object target) { if (Target != target) return; Target = null; Expanded = false; }

    public bool Press(bool inputAllowed)
    {
        bool wasHeld = _keyHeld;
        // The key is marked held even when input is refused, so holding it through a refused press
        // does not toggle later.
        _keyHeld = true;
        if (!inputAllowed || Target is null) return false;
        if (!wasHeld) Expanded = !Expanded;
        return true;
    }

    public void Release() => _keyHeld = false;

    /// <summary>
    /// A positive serial shows as an ID, so 42 gives "ID: #42"; zero or negative gives the fallback
    /// text.
    /// </summary>
    public static string SerialLabel(long typeSerial) =>
        typeSerial > 0
            ? "ID: #" + typeSerial.ToString(CultureInfo.InvariantCulture)
            : "ID: number unavailable (untracked item or older server)";
}
