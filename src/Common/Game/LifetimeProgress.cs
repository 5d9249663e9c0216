/*
 * Defines the shapes that carry ascendancy state. There is a serialisable progress record that
 * keeps unknown JSON fields, an immutable tuning record with default values, and a status snapshot
 * that wraps the progress with class and level details.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Common.Game;

public sealed class AscendencyProgress
{
    // Preserve unknown properties written by another release.
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    public uint StartFame { get; set; }
    public uint EarnedFame { get; set; }

    public uint BankedFame { get; set; }
    public string PathId { get; set; } = "";

    public string LegacyPathId { get; set; } = "";
    public int Version { get; set; }
}

/// <summary>
/// As a record with init-only properties, tuning values compare by value, and variants are made
/// with `with` expressions rather than mutation.
/// </summary>
public sealed record AscendencyTuning
{
    /// <summary>
    /// The five ints on this line, and Field and WindowDamage, default to 100; all other numeric
    /// values default to 0 unless set here.
    /// </summary>
    public int Weapon { get; init; } = 100; public int Ability { get; init; } = 100; public int Healing { get; init; } = 100; public int Mana { get; init; } = 100; public int Burst { get; init; } = 100;
    public int Field { get; init; } = 100; public int Ticks { get; init; } = 3; public int Delay { get; init; } = 0; public int Targets { get; init; } = 8; public float Radius { get; init; } = 3;
    public int Heal { get; init; } = 0; public int Barrier { get; init; } = 0; public bool Group { get; init; }
    public int Protection { get; init; } = 0; public int Vulnerability { get; init; } = 0; public int WindowDamage { get; init; } = 100; public int Opening { get; init; } = 0; public int Execute { get; init; } = 0; public int Mark { get; init; } = 0; public int Combo { get; init; } = 0; public int HitHeal { get; init; } = 0; public int HitMana { get; init; } = 0;
    public bool Slow { get; init; } public bool Weaken { get; init; } public bool Speed { get; init; } public bool Heavy { get; init; } public bool Rally { get; init; } public bool Alternate { get; init; }
}

/// <summary>
/// Progress starts as a fresh instance and the strings start empty, so a new status has no null
/// members.
/// </summary>
public sealed class AscendencyStatus { public AscendencyProgress Progress { get; set; } = new(); public string ClassName { get; set; } = ""; public int Level { get; set; } public int Maxed { get; set; } public bool FullyExalted { get; set; } public string Result { get; set; } = ""; }
