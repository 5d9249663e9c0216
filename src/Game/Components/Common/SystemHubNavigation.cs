/*
 * Builds the shared tab bar at the top of the system hub windows: a dark header strip with an
 * underline, one button per hub tab with the active tab shown as selected, and a close button.
 * Each button asks Map.GameSprite to open its tab and does nothing while that is null.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;

namespace RenlaLio.Game.Components.Common;

public static class SystemHubNavigation
{
    private static readonly (SystemHubTab Tab, string Name)[] Tabs =
    [
        (SystemHubTab.BattlePass, "BATTLE PASS"),
        (SystemHubTab.Calendar, "CALENDAR"),
        (SystemHubTab.Crates, "CRATES"),
        (SystemHubTab.FortuneWheel, "FORTUNE WHEEL"),
        (SystemHubTab.Wardrobe, "WARDROBE")
    ];

    public static void Add(Sprite target, SystemHubTab activeTab, System.Action close)
    {
        // Splits 1128 units among the tabs with 8-unit gaps. For five tabs this is (1128 - 32) / 5
        // = 219 by integer division, and with buttons starting at X 12 the last one ends at 12 + 4
        // × 227 + 219 = 1139.
        int width = (1128 - ((Tabs.Length - 1) * 8)) / Tabs.Length;
        target.AddChild(new ColorRect(new ColorRectConfig
        {
            X = 0,
            Y = 0,
            Width = GameWindowStyle.Width,
            Height = 68,
            Color = 0x18181e,
            Alpha = 1f,
            MouseEnabled = true
        }));
        target.AddChild(new ColorRect(new ColorRectConfig
        {
            X = 16,
            Y = 64,
            Width = GameWindowStyle.Width - 32,
            Height = 2,
            Color = 0x55515f,
            Alpha = 0.9f
        }));
        for (int i = 0; i < Tabs.Length; i++)
        {
            (SystemHubTab tab, string name) = Tabs[i];
            var button = new GameWindowButton(
                name,
                width,
                44,
                () => Map.GameSprite?.OpenSystemHub(tab),
                16,
                0x292832,
                0x3a3847,
                0x1e1d25,
                name)
            {
                X = 12 + (i * (width + 8)),
                Y = 10
            };
            button.SetSelected(tab == activeTab);
            target.AddChild(button);
        }
        GameWindowStyle.AddCloseButton(target, close);
    }
}
