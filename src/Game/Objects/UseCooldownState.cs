/*
 * Tracks three cooldown channels as absolute end times on the caller's millisecond clock. Request
 * blocks repeat uses for 250 ms while awaiting the server, and Receive applies the server's
 * cooldown message and clears that wait.
 */
using System.Globalization;

namespace RenlaLio.Game.Objects;

public sealed class UseCooldownState
{
    private readonly double[] _until = new double[3];
    private readonly int[] _duration = new int[3];
    private readonly double[] _pending = new double[3];

    public double Remaining(int channel, double now) => Math.Max(0, _until[channel] - now);
    /// <summary>
    /// The channel must be 0 to 2, and the -1 that Channel returns for unmapped items must not
    /// reach these methods.
    /// </summary>
    public float Fraction(int channel, double now) => _duration[channel] <= 0 ? 0 : (float)Math.Clamp(Remaining(channel, now) / _duration[channel], 0, 1);

    public bool Request(int channel, double now)
    {
        if (Remaining(channel, now) > 0 || _pending[channel] > now) return false;
        _pending[channel] = now + 250;
        return true;
    }

    public bool Receive(string text, double now)
    {
        if (text?.StartsWith("__cooldown__|", StringComparison.Ordinal) != true) return false;
        string[] p = text.Split('|');
        if (p.Length == 4 && int.TryParse(p[1], out int ch) && ch is >= 0 and <= 2 && int.TryParse(p[2], out int remainingMs) && remainingMs >= 0 && int.TryParse(p[3], out int durationMs) && durationMs >= 0)
        {
            _until[ch] = now + remainingMs;
            // Raising duration to the remaining time keeps Fraction at or below 1, so 1500
            // remaining with 1000 duration stores 1500.
            _duration[ch] = Math.Max(durationMs, remainingMs);
            _pending[ch] = 0;
        }
        // Any message with the prefix counts as handled, even a malformed one.
        return true;
    }

    public static int Channel(int slot, ushort type) => slot == 1 ? 0 : type is 2594 or 2795 ? 1 : type is 2595 or 2796 ? 2 : -1;
    /// <summary>
    /// 2300 ms shows "3", while 450 ms rounds up to tenths and shows "0.5".
    /// </summary>
    public static string Label(double milliseconds) => milliseconds >= 1000
        ? Math.Ceiling(milliseconds / 1000).ToString(CultureInfo.InvariantCulture)
        : (Math.Ceiling(milliseconds / 100) / 10).ToString("0.0", CultureInfo.InvariantCulture);
}
