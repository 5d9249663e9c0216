/*
 * One saved whisper: the other player of the conversation, who sent it, the text, its direction,
 * whether it was read and when it came (Unix seconds).
 */
namespace RenlaLio.Game.Components.Notifications;

public sealed class WhisperEntry
{
    public string Player { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Message { get; set; } = "";
    public bool Incoming { get; set; }
    public bool Read { get; set; }
    public long Timestamp { get; set; }
}
