/*
 * Combinable blocker bits: Chat is 2, Panel 4 and Dialog 8, and None is 0.
 */
using System;

namespace RenlaLio;

[Flags]
public enum InputBlockers
{
    None,
    Chat = 1 << 1,
    Panel = 1 << 2,
    Dialog = 1 << 3
}
