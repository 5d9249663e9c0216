/*
 * Chat speech colour kinds, with Default at 0 before the channel colours.
 */
namespace RenlaLio;

public enum SpeechColors
{
    Default,
    Enemy,
    Guild,
    Party,
    Tell
}
