/*
 * The fame breakdown of one death: base fame, achievement and equipment fame, each bonus line and
 * the total on the left; kills, hits and the battle pass progress on the right. A missing summary
 * shows a single line saying so. Bonus lines that do not fit the height are left out.
 */
using System.Globalization;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Enums;

namespace RenlaLio.Screens.Components;

public sealed class LifetimeSummaryView : Container
{
    private const int RowHeight = 30;
    private const int Padding = 16;

    public LifetimeSummaryView(global::Common.Game.LifetimeSummary? summary, int width, int height)
        : base(new ContainerConfig { Width = width, Height = height })
    {
        MenuUi.Rect(this, 0, 0, width, height).Alpha = MenuUi.TranslucentSurfaceAlpha;
        if (summary == null)
        {
            MenuUi.Text(this, "No lifetime summary recorded.", width / 2, height / 2, 20, MenuUi.Muted, UiAnchor.Center, width - Padding * 2);
            return;
        }

        int column = (width - Padding * 3) / 2;
        int left = Padding;
        int right = Padding * 2 + column;
        int rows = Math.Max(0, (height - Padding * 2) / RowHeight);

        var fame = new List<(string Label, string Value)>
        {
            ("Base fame", Number(summary.BaseFame)),
            ("Achievement fame", Number(summary.AchievementFame)),
            ($"Equipment bonus ({summary.EquipmentPercent}%)", Number(summary.EquipmentFame))
        };
        // The total keeps the last row, so the bonus lines fill only what is left.
        foreach (var bonus in summary.Bonuses.Take(Math.Max(0, rows - fame.Count - 1)))
            fame.Add(($"{bonus.Name} x{Number(bonus.Count)} ({bonus.Percent}%)", Number(bonus.Fame)));
        for (int i = 0; i < fame.Count; i++)
            AddRow(left, Padding + i * RowHeight, column, fame[i].Label, fame[i].Value, 0xFFFFFF);
        MenuUi.Rect(this, left, Padding + fame.Count * RowHeight - 3, column, 1, 0x494B52);
        AddRow(left, Padding + fame.Count * RowHeight, column, "Total fame", Number(summary.TotalFame), MenuUi.Gold);

        (string Label, string Value)[] progress =
        {
            ("Kills", Number(summary.Kills)),
            ("Hits", Number(summary.Hits)),
            ("Battle pass XP", Number(summary.BattlePassXp)),
            ("Battle pass level", $"{summary.BattlePassBefore} > {summary.BattlePassAfter}"),
            ("Rewards unlocked", Number(summary.BattlePassRewardsUnlocked))
        };
        for (int i = 0; i < Math.Min(rows, progress.Length); i++)
            AddRow(right, Padding + i * RowHeight, column, progress[i].Label, progress[i].Value, 0xFFFFFF);
    }

    private void AddRow(int x, int y, int width, string label, string value, uint valueColor)
    {
        MenuUi.Text(this, label, x, y, 16, 0x9FA3AC, UiAnchor.TopLeft, width * 2 / 3);
        MenuUi.Text(this, value, x + width, y, 18, valueColor, UiAnchor.TopRight, width / 3);
    }

    private static string Number<T>(T value) where T : IFormattable => value.ToString("N0", CultureInfo.InvariantCulture);
}
