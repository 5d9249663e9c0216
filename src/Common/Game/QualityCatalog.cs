/*
 * Defines item quality as an integer percent from -25 to 100, split into 25 named grades five
 * points wide, the last six wide, each with a roll weight and a display colour. Roll picks a grade
 * by weight and then a uniform percent inside it; Grade, Code, Display and Scale clamp their input
 * to the range first, and Percent parses Code's output back.
 */
using System.Globalization;

namespace Common.Game;

public readonly record struct QualityGrade(
    string Name, int Minimum, int Maximum, int Weight, uint Color);

public static class QualityCatalog
{
    public const int Minimum = -25;
    public const int Maximum = 100;
    public const int FirstMaterialCost = 1;
    public const int RollScrapCost = 100;
    private static readonly QualityGrade[] Grades =
    [
        new("Ruined", -25, -21, 19800, 0xA95757), new("Broken", -20, -16, 16000, 0xB26868),
        new("Worn", -15, -11, 13000, 0xB78282), new("Damaged", -10, -6, 11000, 0xB79A9A),
        new("Flawed", -5, -1, 9000, 0xB8ACAC), new("Plain", 0, 4, 7000, 0xC0C0C0),
        new("Serviceable", 5, 9, 5500, 0xAEC9AD), new("Sturdy", 10, 14, 4500, 0x92D1A6),
        new("Polished", 15, 19, 3500, 0x71D8B4), new("Refined", 20, 24, 2800, 0x66D7DA),
        new("Superior", 25, 29, 2200, 0x66D7FF), new("Exceptional", 30, 34, 1600, 0x68BFFF),
        new("Exquisite", 35, 39, 1200, 0x7BA8FF), new("Impeccable", 40, 44, 900, 0x9A91FF),
        new("Flawless", 45, 49, 650, 0xB17DFF), new("Masterwork", 50, 54, 450, 0xCA83F2),
        new("Pristine", 55, 59, 300, 0xE68CDA), new("Radiant", 60, 64, 200, 0xFF9CC3),
        new("Exalted", 65, 69, 130, 0xFFB090), new("Transcendent", 70, 74, 90, 0xFFC36B),
        new("Mythic", 75, 79, 80, 0xFFD257), new("Sovereign", 80, 84, 60, 0xFFE270),
        new("Celestial", 85, 89, 25, 0xFFF08A), new("Divine", 90, 94, 10, 0xFFF7C2),
        new("Perfect", 95, 100, 5, 0xFFFFFF)
    ];

    public static int TotalWeight { get; } = Grades.Sum(grade => grade.Weight);
    public static ReadOnlySpan<QualityGrade> All => Grades;
    /// <summary>
    /// Index is (clamped - Minimum) / 5, e.g. 100 gives 125 / 5 = 25, one past the end, so Math.Min
    /// folds it into the last grade.
    /// </summary>
    public static QualityGrade Grade(int percent) =>
        Grades[Math.Min(Grades.Length - 1, (Math.Clamp(percent, Minimum, Maximum) - Minimum) / 5)];
    public static string Code(int percent) =>
        "Q" + Math.Clamp(percent, Minimum, Maximum).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The format puts a plus on positive values and no sign on zero: 15 gives "+15%", -5 gives
    /// "-5%", 0 gives "0%".
    /// </summary>
    public static string Display(int percent) =>
        Math.Clamp(percent, Minimum, Maximum).ToString("+0;-0;0", CultureInfo.InvariantCulture) + "%";
    public static int Percent(string code)
    {
        if (!string.IsNullOrEmpty(code) && code[0] == 'Q' &&
            int.TryParse(code.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return Math.Clamp(value, Minimum, Maximum);

        // Text that is not an upper-case Q code falls back to two-letter aliases matched
        // case-insensitively; null, empty, "q15" or an unparsable Q code all end as 0.
        return code?.ToUpperInvariant() switch
        {
            "FN" or "FI" => 15,
            "RF" => 30,
            "FL" => 45,
            "MW" => 60,
            _ => 0
        };
    }

    public static int Roll(Random random)
    {
        // Next(TotalWeight) yields a ticket in [0, TotalWeight), exactly the range GradeForTicket
        // accepts; the + 1 makes the grade's Maximum reachable.
        var grade = GradeForTicket(random.Next(TotalWeight));
        return random.Next(grade.Minimum, grade.Maximum + 1);
    }

    /// Expose the non-uniform distribution for deterministic balance tests.
    public static QualityGrade GradeForTicket(int ticket)
    {
        if (ticket < 0 || ticket >= TotalWeight) throw new ArgumentOutOfRangeException(nameof(ticket));
        foreach (var grade in Grades)
        {
            // Walks cumulative weights: ticket 30000 passes Ruined (19800), leaving 10200, which
            // is below Broken's 16000, so Broken is chosen.
            if (ticket < grade.Weight) return grade;
            ticket -= grade.Weight;
        }
        throw new InvalidOperationException("Invalid quality distribution.");
    }

    public static int Scale(int baseValue, int percent)
    {
        // Zero and negative bases pass through unscaled; otherwise 200 at +15 gives 200 × 115 /
        // 100 = 230, and at -25 gives 150.
        if (baseValue <= 0) return baseValue;
        var scaled = Math.Round(baseValue * (100.0 + Math.Clamp(percent, Minimum, Maximum)) / 100.0,
            MidpointRounding.AwayFromZero);
        return (int)Math.Clamp(scaled, 0, int.MaxValue);
    }

    /// <summary>
    /// Maps the listed stat ids onto eight slots, 0 to 7, with several ids sharing a slot; every
    /// other id gives -1.
    /// </summary>
    public static int StatIndex(int stat) => stat switch
    {
        0 => 0,
        3 => 1,
        20 => 2,
        8 or 21 => 3,
        9 or 22 => 4,
        23 or 26 => 5,
        7 or 24 or 27 => 6,
        25 or 28 => 7,
        _ => -1
    };
}
