/*
 * Keeps at most one speech bubble per object id in static state that every layer instance shares.
 * Speech can be queued from anywhere and is applied on the next frame. Constructing a layer
 * detaches all old bubbles and clears both collections.
 */
using System.Collections.Generic;
using Alloy.UiLib.Core;

namespace RenlaLio.Ui.Chat;

public class ChatLayer : Sprite
{
    private static readonly Queue<SpeechData> Queue = new();
    private static readonly Dictionary<int, SpeechBubble> Bubbles = new();

    public ChatLayer()
    {
        foreach (var speech in new List<SpeechBubble>(Bubbles.Values))
        {
            speech.Parent?.RemoveChild(speech);
        }

        Bubbles.Clear();
        Queue.Clear();
        AddEventListener<Event>(Event.EnterFrame, OnFrameEnter);
    }

    public static void QueueSpeech(SpeechData data)
    {
        Queue.Enqueue(data);
    }

    /// <summary>
    /// Only the object's current bubble may remove its map entry.
    /// </summary>
    internal static void Retire(int ownerId, SpeechBubble bubble)
    {
        // The reference check stops a bubble that has already been replaced from deleting its
        // successor's entry for the same owner.
        if (Bubbles.TryGetValue(ownerId, out var current) && ReferenceEquals(current, bubble))
            Bubbles.Remove(ownerId);
    }

    private void OnFrameEnter()
    {
        while (Queue.TryDequeue(out var speech))
        {
            // A newer line from the same owner replaces the old bubble at once, with no stacking.
            // The entry is then overwritten, so the old bubble can no longer retire it.
            if (Bubbles.TryGetValue(speech.Owner.ObjectId, out var current))
                current.Parent?.RemoveChild(current);

            var bubble = new SpeechBubble(speech);
            Bubbles[speech.Owner.ObjectId] = bubble;
            AddChild(bubble);
        }
    }
}
