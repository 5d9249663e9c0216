/*
 * Adds a button for each of the three storage tabs except the current one, placed left to right
 * from x 790 in 140-pixel steps, each calling navigate with its tab name; nothing is added without
 * a callback.
 */
using System;
using Alloy.UiLib.Core;
using RenlaLio.Game.Components.Common;

namespace RenlaLio.Game.Components.Vault;

/// <summary>Switches storage tabs inside the main window without opening a separate modal.</summary>
public static class StorageNavigation
{
    public static void Add(Sprite window, string current, Action<string>? navigate)
    {
        if(navigate == null) return;
        int x = 790;
        foreach(string tab in new[] { "Vault", "Gift", "Potions" })
        {
            if(tab != current)
            {
                window.AddChild(new GameWindowButton(tab, 128, 34, () => navigate(tab),
                    18, 0xB71C1Cu, 0xE53935u, 0x8E1616u, "") { X = x, Y = 24 });
                x += 140;
            }
        }
    }
}
