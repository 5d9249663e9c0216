/*
 * Sprite extension helpers: one climbs from a sprite through its parents to the nearest one whose
 * exact type is in a list, the other sets a starting alpha and queues an alpha tween.
 */
using Alloy.UiLib.Core;
using Alloy.UiLib.Extra;

namespace RenlaLio.Utils;

public static class SpriteUtils
{
    public static Sprite GetTypeFromList(this Sprite sprite, Type[] list)
    {
        Sprite spr = sprite;
        int count = list.Length;
        while (spr != null)
        {
            for (int i = 0; i < count; i++)
            {
                // An exact type match is needed, so subclasses of a listed type do not match.
                if (spr.GetType() == list[i])
                {
                    return spr;
                }
            }
            spr = spr.Parent;
        }
        return null;
    }

    public static void AddAlphaTween(this Sprite sprite, float start, float end, int duration,
        Easing easing = Easing.Linear, int delay = 0, Action onFinish = null)
    {
        // The start alpha is set at once, so it shows while any delay runs.
        sprite.Alpha = start;
        GTween.Add(Tween.New(sprite, easing, duration, end, EaseType.Alpha, delay, onFinish));
    }
}
