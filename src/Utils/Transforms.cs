/*
 * Shared colour transforms: unchanged, and darkened for empty or unavailable things.
 */
using Alloy.UiLib.Extra;

namespace RenlaLio.Utils;

public static class Transforms
{
    public static readonly ColorTransform Default = new();
    public static readonly ColorTransform Dark = new(0.35f, 0.35f, 0.35f);
}
