/*
 * Stores one chat line and builds its ChatBoxLine sprite last, after every field is set.
 */
namespace RenlaLio.Game.Components.Hud.Chat;

public class ChatBoxLineData
{
  public readonly double Time;
  public readonly string Name;
  public readonly int NumStars;
  public readonly string Recipient;
  public readonly bool ToMe;
  public readonly string Text;

  public readonly ChatBoxLine Sprite;

  public ChatBoxLineData(double time, string name, int numStars, string recipient, string text)
  {
    Time = time;
    Name = name;
    NumStars = numStars;
    Recipient = recipient;
    // Without a local player this compares with null, so ToMe holds only when recipient is also
    // null.
    ToMe = recipient == Map.LocalPlayer?.Name;
    Text = text;
    Sprite = new ChatBoxLine(this);
  }
}
