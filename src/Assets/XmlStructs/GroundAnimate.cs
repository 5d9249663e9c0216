/*
 * Holds a ground tile's animation mode and per-axis deltas, read from XML or defaulting to no
 * animation.
 */
using System;
using System.Xml.Linq;
using Alloy.Common;

namespace RenlaLio.Assets.XmlStructs;

using Utils = Alloy.Common.Utils;

public readonly struct GroundAnimate
{
    public enum State
    {
        None,
        Wave,
        Flow
    }

    public readonly State Type;
    public readonly float DeltaX;
    public readonly float DeltaY;

    public GroundAnimate()
    {
        Type = State.None;
        DeltaX = 0;
        DeltaY = 0;
    }

    public GroundAnimate(XElement e)
    {
        // Enum.Parse is case-sensitive and throws on text that names no State.
        Type = Enum.Parse<State>(e.Value);
        DeltaX = Utils.GetAttribute<float>(e, "dx", 0);
        DeltaY = Utils.GetAttribute<float>(e, "dy", 0);
    }
}
