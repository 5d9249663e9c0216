/*
 * A GameWindowButton for the battle pass. Its text-provider constructor passes a fixed green color
 * set to the base.
 */
using RenlaLio.Game.Components.Common;

namespace RenlaLio.Game.Components.BattlePass;

public sealed class BattlePassButton : GameWindowButton
{
    public BattlePassButton(string text, int width, int height, Action action, int fontSize)
        : base(text, width, height, action, fontSize)
    {
    }

    public BattlePassButton(Func<string> textProvider, int width, int height, Action action, int fontSize)
        : base(textProvider, width, height, action, fontSize, 0x34A52F, 0x48C940, 0x267D23, "")
    {
    }
}
