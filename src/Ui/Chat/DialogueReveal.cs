/*
 * Precomputes, for each prefix length of the text, the elapsed time at which that many characters
 * are visible. Queries are answered by binary search over those times. It also reports whether a
 * span of the text contains any letter or digit.
 */
using System;

namespace RenlaLio.Ui.Chat;

/// <summary>
/// Cumulative timeline for the typewriter reveal: each character appears after a pause that depends on the
/// character before it, so punctuation and line breaks hold the reveal longer.
/// </summary>
public sealed class DialogueReveal
{
    private readonly string _text;
    private readonly double[] _times;

    public double DurationMs => _times[^1];

    public DialogueReveal(string text)
    {
        _text = text ?? "";
        // _times[n] is when n characters are showing and _times[0] is 0, so an empty or null text
        // has a duration of 0.
        _times = new double[_text.Length + 1];
        for (int i = 1; i < _times.Length; i++)
        {
            // The first character treats a space as its predecessor, so it waits the plain 28 ms.
            // For "A. B" the times are 0, 28, 56, 206, 234.
            char previous = i > 1 ? _text[i - 2] : ' ';
            int pause = previous switch
            {
                '.' or '!' or '?' => 150,
                ',' or ':' or ';' => 75,
                '\n' => 90,
                _ => 28,
            };
            _times[i] = _times[i - 1] + pause;
        }
    }

    /// <summary>Number of code units revealed by <paramref name="elapsedMs"/> of accumulated time.</summary>
    public int VisibleCharacters(double elapsedMs)
    {
        int index = Array.BinarySearch(_times, Math.Max(0, elapsedMs));
        // An exact match returns its own index. Otherwise the complement gives the insertion
        // point, and one less is the last time already passed. At 60 ms with times 0, 28, 56, 84
        // the insertion point is 3, so 2 characters show. Negative input is clamped to 0, and any
        // time past the end returns the full length.
        return index < 0 ? ~index - 1 : index;
    }

    public bool HasAudibleCharacters(int start, int end)
    {
        for (int i = Math.Max(0, start); i < Math.Min(end, _text.Length); i++)
            if (char.IsLetterOrDigit(_text[i]))
                return true;
        return false;
    }
}
