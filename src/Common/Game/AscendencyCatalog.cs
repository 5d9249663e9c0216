/*
 * Holds the fixed list of specialization paths and the rules for fame-driven stages, eligibility,
 * skin type numbers and progress records. A path's position in Paths is its identity for
 * numbering: SkinType adds it to FirstSkinType, and the aura catalog packs it into aura codes.
 * Stage counts how many Thresholds the earned fame reaches. Potency, Duration and Cooldown turn
 * that stage into the numbers that Describe's fixed stage lines repeat. Choose and Migrate build
 * new progress records that carry accumulated fame forward through TotalEarned and copy the Extra
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Common.Game;

public static class AscendencyCatalog
{
    public const string Prefix = "__ascendency__|";
    /// <summary>
    /// Choose and Migrate stamp at least this version and keep a higher stored one, so a record's
    /// version is never lowered.
    /// </summary>
    public const int Version = 2;
    /// <summary>
    /// Skin types run upward from here, one per path in list order, for Paths.Length values.
    /// </summary>
    public const ushort FirstSkinType = 61184;

    /// <summary>
    /// Builds the Id from the lowercased class and name, with spaces turned into hyphens: Trickster
    /// and Rift Dancer give trickster-rift-dancer. The sprite argument comes before the colours
    /// here but is passed after them to the constructor.
    /// </summary>
    private static AscendencyPath P(string cls, string name, AscendencyEffect effect, int sprite, uint primary,
        uint secondary, uint accent, AscendencyTuning tuning, string description, string tradeoff) =>
        new AscendencyPath(cls.ToLowerInvariant() + "-" + name.ToLowerInvariant().Replace(' ', '-'), cls, name,
            effect, primary, secondary, accent, sprite, tuning, description, tradeoff);

    public static int Stage(AscendencyProgress progress)
    {
        // A null record, or a path id that Find does not know, gives stage 0.
        if (progress == null || Find(progress.PathId) == null) return 0;
        // Because the first threshold is 0, any known path is at least stage 1. EarnedFame 1600
        // reaches 0, 500 and 1500, which gives stage 3, and 5000 or more gives 5.
        return Thresholds.Count(threshold => progress.EarnedFame >= threshold);
    }

    /// <summary>
    /// Stage 1 gives 100, stage 2 gives 110, stages 3 and 4 give 125, and stage 5 or more gives
    /// 150, matching Describe's stage lines. Stage 0 also gives 100.
    /// </summary>
    public static int Potency(int stage) => stage >= 5 ? 150 : stage >= 3 ? 125 : stage >= 2 ? 110 : 100;
    /// <summary>
    /// Values are milliseconds. Windows last 3000 until stage 4, and the cooldown drops to 4000
    /// only at stage 5.
    /// </summary>
    public static int Duration(int stage) => stage >= 4 ? 4000 : 3000;
    public static int Cooldown(int stage) => stage >= 5 ? 4000 : 5000;

    /// <summary>
    /// Multiplies in 64 bits so large values cannot overflow, then clamps to 0..int.MaxValue.
    /// Scale(200, 125) is 250 and negative products become 0. Division truncates, so Scale(3, 110)
    /// is 3.
    /// </summary>
    public static int Scale(int value, int percent) =>
        (int)Math.Clamp((long)value * percent / 100L, 0L, int.MaxValue);

    /// <summary>
    /// Requires level 20 or more and exactly 16 maxed, so both 15 and 17 fail.
    /// </summary>
    public static bool Eligible(int level, int maxed) => level >= 20 && maxed == 16;
    public static bool Eligible(AscendencyPath path, int level, int maxed, bool fullyExalted) =>
        path != null && Eligible(level, maxed);

    /// <summary>
    /// Returns the fame gained since start. A current counter below start gives 0 instead of
    /// wrapping around.
    /// </summary>
    public static uint Earned(uint current, uint start) => current < start ? 0u : current - start;

    public static uint TotalEarned(AscendencyProgress progress, uint current)
    {
        if (progress == null) return 0u;
        // Adds banked fame to fame earned since StartFame in 64 bits, caps the sum at
        // uint.MaxValue, and never returns less than the stored EarnedFame. Example: Banked 1000,
        // Start 5000, current 5400 and EarnedFame 1200 give max(1200, 1400) = 1400. A null record
        // gives 0.
        ulong banked = (ulong)progress.BankedFame + Earned(current, progress.StartFame);
        return Math.Max(progress.EarnedFame, (uint)Math.Min(uint.MaxValue, banked));
    }

    /// <summary>
    /// Null becomes empty. Trimming and lowercasing let Find and SkinType match ids with other
    /// casing or padding, since P builds every Id in lowercase.
    /// </summary>
    public static string CanonicalId(string id) => (id ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Returns null when no path matches, which includes null or empty ids.
    /// </summary>
    public static AscendencyPath Find(string id) => Paths.FirstOrDefault(path => path.Id == CanonicalId(id));

    /// <summary>
    /// Matches class names ignoring case and returns a new array on each call, empty for an unknown
    /// class.
    /// </summary>
    public static AscendencyPath[] ForClass(string name) =>
        Paths.Where(path => string.Equals(path.ClassName, name, StringComparison.OrdinalIgnoreCase)).ToArray();

    public static ushort SkinType(string pathId)
    {
        int index = Array.FindIndex(Paths, path => path.Id == CanonicalId(pathId));
        // The first path maps to 61184, the second to 61185 and so on. An unknown id gives 0.
        return index >= 0 ? (ushort)(FirstSkinType + index) : (ushort)0;
    }

    public static AscendencyPath FindBySkin(ushort type)
    {
        // Inverts SkinType over 61184 through 61184 + Paths.Length - 1. Anything outside that
        // range gives null.
        if (type < FirstSkinType || type >= FirstSkinType + Paths.Length) return null;
        return Paths[type - FirstSkinType];
    }

    /// <summary>
    /// Also counts types 64000 through 64079 as ascendency skins, although FindBySkin returns null
    /// for them.
    /// </summary>
    public static bool IsAscendencySkin(ushort type) =>
        FindBySkin(type) != null || (type >= 64000 && type < 64080);

    public static bool IsLegacy(string id)
    {
        // True when the canonical id is an existing class name in lowercase, a hyphen, and one of
        // these family words, for example wizard-oryx. No current path id has that form, because
        // no path name is one of these words.
        string value = CanonicalId(id);
        string[] families = { "kogbold", "legion", "shatters", "oryx", "exalted", "syndicate", "antinomy" };
        // Class names are read from Paths, so a class added to the list gains these legacy forms
        // as well.
        return Paths.Select(p => p.ClassName.ToLowerInvariant()).Distinct()
            .Any(cls => families.Any(family => value == cls + "-" + family));
    }

    public static AscendencyProgress Migrate(AscendencyProgress progress, uint current)
    {
        // Null or non-legacy progress is returned as the same instance, unchanged.
        if (progress == null || !IsLegacy(progress.PathId)) return progress;
        uint total = TotalEarned(progress, current);
        // The new record restarts counting at the current fame and banks all fame earned so far,
        // so a later TotalEarned adds only fame gained after migration. The old id moves to
        // LegacyPathId and PathId is not set. Extra is copied into a new dictionary, so the two
        // records do not share one.
        return new AscendencyProgress
        {
            Version = Math.Max(AscendencyCatalog.Version, progress.Version),
            StartFame = current,
            EarnedFame = total,
            BankedFame = total,
            LegacyPathId = progress.PathId,
            Extra = progress.Extra == null ? null : new Dictionary<string, JsonElement>(progress.Extra)
        };
    }

    public static AscendencyProgress Choose(AscendencyProgress previous, AscendencyPath path, uint current)
    {
        // A missing record, or one with no path and nothing banked, starts from zero. Otherwise
        // all fame earned on the previous path carries over through TotalEarned.
        uint total = previous == null || (string.IsNullOrEmpty(previous.PathId) && previous.BankedFame == 0u)
            ? 0u
            : TotalEarned(previous, current);
        // The path is dereferenced here, so it must not be null. StartFame resets to current, so
        // only fame earned after this switch is added on top of the bank. LegacyPathId is kept, or
        // set to empty when there is none.
        return new AscendencyProgress
        {
            Version = Math.Max(AscendencyCatalog.Version, previous?.Version ?? 0),
            PathId = path.Id,
            StartFame = current,
            EarnedFame = total,
            BankedFame = total,
            LegacyPathId = previous?.LegacyPathId ?? "",
            Extra = previous?.Extra == null ? null : new Dictionary<string, JsonElement>(previous.Extra)
        };
    }

    public static string[] Describe(AscendencyPath path)
    {
        AscendencyTuning tuning = path.Tuning;
        var effects = new List<string>();
        // Each non-zero tuning value adds one clause. A delay is shown in seconds with up to two
        // decimals, so Saboteur's 1500 reads as after 1.5s.
        if (tuning.Burst > 0)
            effects.Add($"Cast: {tuning.Burst} damage, up to {tuning.Targets} targets" +
                (tuning.Delay > 0 ? $" after {tuning.Delay / 1000f:0.##}s" : ""));
        // The zone clause shows damage per second and Ticks as seconds, so Plaguebringer's Field
        // 22 and Ticks 5 read as 22 damage/s for 5s.
        if (tuning.Field > 0) effects.Add($"Zone: {tuning.Field} damage/s for {tuning.Ticks}s");
        if (tuning.Opening > 0) effects.Add($"Cast primes next hit: +{tuning.Opening}% damage");
        if (tuning.Combo > 0) effects.Add($"Hits build 5 stacks: +{tuning.Combo}% weapon/stack");
        if (tuning.WindowDamage > 0) effects.Add($"Cast grants +{tuning.WindowDamage}% weapon damage for 3s");
        if (tuning.Execute > 0) effects.Add($"+{tuning.Execute}% weapon damage below 35% enemy HP");
        // Healing is listed whenever it differs from 100 percent, whether above or below.
        if (tuning.Healing != 100) effects.Add($"Ability healing: {tuning.Healing}%");
        if (tuning.Protection > 0) effects.Add($"Cast grants {tuning.Protection}% protection for 3s");
        if (tuning.Rally) effects.Add("Cast rallies nearby allies for 3s (Damaging)");
        // When no tuning clause applies, the path's Description takes its place so the first line
        // is never empty.
        if (effects.Count == 0) effects.Add(path.Description);

        var extras = new List<string>();
        // Group changes the barrier and heal extras to wording about nearby allies.
        if (tuning.Barrier > 0) extras.Add($"{tuning.Barrier} HP barrier" + (tuning.Group ? " for nearby allies" : ""));
        if (tuning.Heal > 0) extras.Add($"heal {tuning.Heal} HP" + (tuning.Group ? " to nearby allies" : ""));
        if (tuning.Mark > 0) extras.Add($"mark nearest foe: +{tuning.Mark}% weapon damage");
        if (tuning.HitHeal > 0) extras.Add($"hits during cast window heal {tuning.HitHeal} HP (1s cooldown)");
        if (tuning.HitMana > 0) extras.Add($"hits during cast window restore {tuning.HitMana} MP (1s cooldown)");
        if (tuning.Speed) extras.Add("Speedy after casting");
        if (tuning.Slow) extras.Add("zone slows foes");
        if (tuning.Weaken) extras.Add("zone weakens foes");
        // Alternate replaces every effect clause gathered above, while the extras are kept.
        if (tuning.Alternate)
            effects = new List<string> { "Alternate casts: offensive burst, then protective barrier." };

        // Effect clauses join with a period and space and get a final period. Extras join with
        // semicolons.
        return new[]
        {
            string.Join(". ", effects) + ".",
            extras.Count > 0 ? string.Join("; ", extras) + "." : "Burst, zone and cast-window potency increases to 110%.",
            "Burst, zone, cast-window, barrier and recovery potency reaches 125%.",
            "Combat windows, marks, barriers and control last 4s instead of 3s.",
            "Potency reaches 150%; specialization cast cooldown falls from 5s to 4s."
        };
    }

    /// <summary>
    /// Stage counts the entries at or below the earned fame, so five entries give stages 1 to 5,
    /// and the leading 0 grants stage 1 as soon as a path is chosen.
    /// </summary>
    public static readonly uint[] Thresholds = { 0u, 500u, 1500u, 3000u, 5000u };

    /// <summary>
    /// Order matters: each entry's index sets its skin type and its aura code, so inserting or
    /// reordering entries renumbers every later path. The 48 entries, three per class, match
    /// AscendencyAuraCatalog.PathCount, and each class's three paths share one sprite value.
    /// </summary>
    public static readonly AscendencyPath[] Paths =
    {
        P("Wizard", "Pyromancer", AscendencyEffect.Pyromancer, 2, 12070180u, 3417389u, 16757051u, new AscendencyTuning { Ability = 110, Mana = 110, Burst = 30, Field = 12 }, "Spell impacts leave burning ground.", "+10% spell MP cost."),
        P("Wizard", "Cryomancer", AscendencyEffect.Cryomancer, 2, 9361391u, 2111320u, 15399935u, new AscendencyTuning { Ability = 85, Field = 10, Slow = true, Ticks = 4 }, "Chilling fields slow enemies over time.", "-15% direct ability damage."),
        P("Wizard", "Voidweaver", AscendencyEffect.Voidweaver, 2, 8537016u, 2693425u, 15568378u, new AscendencyTuning { Ability = 85, Burst = 110, Delay = 1200, Radius = 3.5f }, "A delayed implosion rewards prediction.", "-15% immediate ability damage."),
        P("Priest", "Hierophant", AscendencyEffect.Hierophant, 3, 15129795u, 11370806u, 16773802u, new AscendencyTuning { Weapon = 85, Healing = 125, Heal = 20, Group = true, Radius = 5f }, "Greater tomes and direct group healing.", "-15% weapon damage."),
        P("Priest", "Oracle", AscendencyEffect.Oracle, 3, 4173735u, 13489883u, 13959167u, new AscendencyTuning { Healing = 75, Barrier = 40, Group = true, Radius = 5f }, "Casting prepares barriers for nearby allies.", "-25% direct ability healing."),
        P("Priest", "Inquisitor", AscendencyEffect.Inquisitor, 3, 10039113u, 14275258u, 15050325u, new AscendencyTuning { Healing = 70, Burst = 50, HitHeal = 5, Targets = 1, WindowDamage = 10 }, "Holy attacks restore health on successful hits.", "-30% direct ability healing."),
        P("Necromancer", "Reaper", AscendencyEffect.Reaper, 8, 5326673u, 13618098u, 13585490u, new AscendencyTuning { Weapon = 95, Execute = 25, HitHeal = 5, Ability = 95 }, "Execute wounded prey and steal life.", "-5% base weapon and ability damage."),
        P("Necromancer", "Plaguebringer", AscendencyEffect.Plaguebringer, 8, 6718259u, 3621159u, 13563244u, new AscendencyTuning { Ability = 80, Field = 22, Ticks = 5, Weaken = true }, "Lingering plague zones weaken their victims.", "-20% immediate ability damage."),
        P("Necromancer", "Lich", AscendencyEffect.Lich, 8, 4803220u, 12241083u, 8121075u, new AscendencyTuning { Mana = 120, Field = 32, Ticks = 4, Heavy = true, Radius = 3.5f }, "Powerful cursed zones demand commitment.", "+20% MP cost; Slowed after casting."),
        P("Mystic", "Chronomancer", AscendencyEffect.Chronomancer, 10, 11635784u, 14275259u, 6870214u, new AscendencyTuning { Weapon = 90, Slow = true, Field = 8, Speed = true, Ticks = 4 }, "Slow hostile zones and accelerate yourself.", "-10% weapon damage."),
        P("Mystic", "Riftwalker", AscendencyEffect.Riftwalker, 10, 7358112u, 12436690u, 8055543u, new AscendencyTuning { Opening = 35, Burst = 55, Targets = 2, Vulnerability = 8, Speed = true }, "Rift casts prime a fast follow-up strike.", "+8% incoming damage."),
        P("Mystic", "Dreambinder", AscendencyEffect.Dreambinder, 10, 11379408u, 7443069u, 15588254u, new AscendencyTuning { Ability = 80, Field = 8, Weaken = true, Slow = true, Ticks = 5, Radius = 4f }, "Long control zones weaken and slow foes.", "-20% direct ability damage."),
        P("Warrior", "Berserker", AscendencyEffect.Berserker, 4, 12335929u, 7041660u, 16759947u, new AscendencyTuning { WindowDamage = 20, Vulnerability = 12, HitHeal = 3 }, "Battle windows reward relentless hits.", "+12% incoming damage."),
        P("Warrior", "Warlord", AscendencyEffect.Warlord, 4, 3431590u, 11307590u, 14736044u, new AscendencyTuning { Weapon = 90, Rally = true, Group = true, Barrier = 15, Radius = 5f }, "Battle shouts rally and shield nearby allies.", "-10% personal weapon damage."),
        P("Warrior", "Infernal", AscendencyEffect.Infernal, 4, 10240560u, 3355709u, 16755518u, new AscendencyTuning { Mana = 120, Field = 20, WindowDamage = 10, Radius = 2.5f }, "Burning melee windows leave scorched ground.", "+20% ability MP cost."),
        P("Knight", "Guardian", AscendencyEffect.Guardian, 5, 10468045u, 4352671u, 14939135u, new AscendencyTuning { Weapon = 90, Ability = 85, Barrier = 50, Group = true, Radius = 5f }, "Shield casts protect the nearby party.", "-10% weapon; -15% ability damage."),
        P("Knight", "Juggernaut", AscendencyEffect.Juggernaut, 5, 6910332u, 9925953u, 12737868u, new AscendencyTuning { Protection = 20, Barrier = 35, Heavy = true }, "Heavy armor absorbs attacks after casting.", "Slowed during the protection window."),
        P("Knight", "Dreadnought", AscendencyEffect.Dreadnought, 5, 5850187u, 11758144u, 16765304u, new AscendencyTuning { Combo = 3, Burst = 60, Opening = 40, Targets = 3, Vulnerability = 5 }, "Build momentum, then release shield impact.", "+5% incoming damage."),
        P("Paladin", "Crusader", AscendencyEffect.Crusader, 6, 13158591u, 11152959u, 15912829u, new AscendencyTuning { Healing = 75, WindowDamage = 16, Burst = 35, Radius = 2.5f }, "Offensive seals empower close-range attacks.", "-25% direct ability healing."),
        P("Paladin", "Dawnbringer", AscendencyEffect.Dawnbringer, 6, 14334052u, 14539203u, 16769203u, new AscendencyTuning { Weapon = 85, Healing = 120, Heal = 15, Barrier = 15, Group = true, Radius = 5f }, "Restorative seals heal and protect allies.", "-15% weapon damage."),
        P("Paladin", "Oathbreaker", AscendencyEffect.Oathbreaker, 6, 6637435u, 3157305u, 13748408u, new AscendencyTuning { Healing = 60, HitHeal = 6, WindowDamage = 18, Burst = 30 }, "Dark seals trade healing for draining attacks.", "-40% direct ability healing."),
        P("Samurai", "Ronin", AscendencyEffect.Ronin, 14, 10373181u, 6705222u, 14997692u, new AscendencyTuning { Speed = true, Opening = 35, Targets = 1, Burst = 35, Ability = 90 }, "Mobile, focused opening strikes.", "-10% base ability damage."),
        P("Samurai", "Kensai", AscendencyEffect.Kensai, 14, 13355964u, 3424105u, 14242128u, new AscendencyTuning { Weapon = 95, Mark = 25, Opening = 20, Targets = 1 }, "Mark one opponent for precise follow-up hits.", "-5% unmarked weapon damage."),
        P("Samurai", "Stormblade", AscendencyEffect.Stormblade, 14, 4100528u, 3422793u, 10678764u, new AscendencyTuning { Weapon = 90, Burst = 45, Targets = 4, Radius = 5f, HitMana = 2 }, "Electric follow-ups reward clustered enemies.", "-10% weapon damage."),
        P("Rogue", "Shadow", AscendencyEffect.Shadow, 0, 5718118u, 2895159u, 12165341u, new AscendencyTuning { Weapon = 90, Opening = 50, Targets = 1 }, "Cloak casts prepare a powerful opening hit.", "-10% sustained weapon damage."),
        P("Rogue", "Phantom", AscendencyEffect.Phantom, 0, 10928064u, 3833217u, 13038580u, new AscendencyTuning { Weapon = 90, Speed = true, Protection = 15, Barrier = 20 }, "Evasive windows protect repositioning.", "-10% weapon damage."),
        P("Rogue", "Outlaw", AscendencyEffect.Outlaw, 0, 10770498u, 6836289u, 14201195u, new AscendencyTuning { Combo = 3, Speed = true, Vulnerability = 8, HitMana = 2 }, "Successive hits build mobile combat momentum.", "+8% incoming damage."),
        P("Assassin", "Venomblade", AscendencyEffect.Venomblade, 7, 4097366u, 2505525u, 11793511u, new AscendencyTuning { Ability = 80, Combo = 2, Field = 16, Ticks = 5 }, "Extended venom zones and stacking attacks.", "-20% immediate ability damage."),
        P("Assassin", "Saboteur", AscendencyEffect.Saboteur, 7, 11623986u, 3487293u, 16364139u, new AscendencyTuning { Ability = 80, Burst = 130, Delay = 1500, Radius = 3.5f }, "Delayed charges punish predictable movement.", "-20% immediate ability damage."),
        P("Assassin", "Nightstalker", AscendencyEffect.Nightstalker, 7, 8334403u, 2632244u, 15365247u, new AscendencyTuning { Ability = 75, Mark = 20, Opening = 40, Targets = 1, Burst = 35 }, "Ambush a single marked target.", "-25% base poison damage."),
        P("Trickster", "Mirage", AscendencyEffect.Mirage, 11, 13280348u, 3904411u, 14999499u, new AscendencyTuning { Weapon = 90, Barrier = 30, Protection = 10, Weaken = true, Field = 6 }, "Protective misdirection weakens pursuers.", "-10% weapon damage."),
        P("Trickster", "Rift Dancer", AscendencyEffect.RiftDancer, 11, 8408748u, 2961472u, 8645621u, new AscendencyTuning { Opening = 45, Burst = 45, Targets = 2, Vulnerability = 10 }, "Blinking primes aggressive follow-up attacks.", "+10% incoming damage."),
        P("Trickster", "Harlequin", AscendencyEffect.Harlequin, 11, 10632016u, 14274745u, 15647594u, new AscendencyTuning { Alternate = true, Burst = 45, Barrier = 30, Weapon = 95 }, "Alternate offensive and protective tricks.", "-5% base weapon damage."),
        P("Ninja", "Shinobi", AscendencyEffect.Shinobi, 13, 4019324u, 3158844u, 10016484u, new AscendencyTuning { Weapon = 90, Speed = true, Opening = 35, Protection = 10 }, "Fast, protected opening strikes.", "-10% sustained weapon damage."),
        P("Ninja", "Blademaster", AscendencyEffect.Blademaster, 13, 13158072u, 10368577u, 15787218u, new AscendencyTuning { Ability = 75, Combo = 4, Opening = 20, Radius = 2f }, "Repeated blade hits build a close-range combo.", "-25% ranged ability damage."),
        P("Ninja", "Stormcaller", AscendencyEffect.Stormcaller, 13, 3639179u, 9337155u, 10284531u, new AscendencyTuning { Mana = 125, Burst = 50, Targets = 5, Radius = 5f }, "Stars unleash an electric multi-target burst.", "+25% ability MP cost."),
        P("Archer", "Ranger", AscendencyEffect.Ranger, 1, 4881483u, 9730643u, 14800307u, new AscendencyTuning { Ability = 85, Combo = 2, Speed = true }, "Mobile sustained bow attacks build momentum.", "-15% ability damage."),
        P("Archer", "Deadeye", AscendencyEffect.Deadeye, 1, 7501955u, 8404303u, 14538169u, new AscendencyTuning { Weapon = 95, Opening = 65, Targets = 1, Heavy = true }, "Carefully aim a powerful opening arrow.", "-5% base damage; Slowed after casting."),
        P("Archer", "Arcane Archer", AscendencyEffect.ArcaneArcher, 1, 7950750u, 14209985u, 8250853u, new AscendencyTuning { Weapon = 85, Burst = 65, Radius = 4f, Ability = 110 }, "Infused arrows detonate around the impact.", "-15% ordinary arrow damage."),
        P("Huntress", "Beastwarden", AscendencyEffect.Beastwarden, 9, 6062411u, 10377019u, 14274729u, new AscendencyTuning { Weapon = 95, Mark = 25, Targets = 1, HitHeal = 3 }, "Mark prey to empower the hunt.", "-5% unmarked weapon damage."),
        P("Huntress", "Trapper", AscendencyEffect.Trapper, 9, 8941647u, 3631984u, 14333560u, new AscendencyTuning { Ability = 80, Field = 22, Ticks = 5, Delay = 750, Radius = 3.5f }, "Persistent zones punish stationary foes.", "-20% immediate trap damage."),
        P("Huntress", "Froststalker", AscendencyEffect.Froststalker, 9, 9094621u, 3229795u, 14283250u, new AscendencyTuning { Ability = 80, Field = 12, Slow = true, Speed = true, Ticks = 4 }, "Chilling traps create room to kite.", "-20% direct trap damage."),
        P("Sorcerer", "Tempest", AscendencyEffect.Tempest, 12, 4292522u, 2505046u, 15916671u, new AscendencyTuning { Ability = 85, Burst = 45, Targets = 6, Radius = 6f }, "Lightning spreads across nearby groups.", "-15% base scepter damage."),
        P("Sorcerer", "Sunweaver", AscendencyEffect.Sunweaver, 12, 14076064u, 11631683u, 16773302u, new AscendencyTuning { Ability = 95, Burst = 100, Targets = 1, Radius = 6f }, "Focus solar power on a single opponent.", "-5% base scepter damage."),
        P("Sorcerer", "Abysscaller", AscendencyEffect.Abysscaller, 12, 4158047u, 4862811u, 8772544u, new AscendencyTuning { Ability = 80, Mark = 20, Field = 18, Ticks = 4, Targets = 3 }, "Cursed ground prepares amplified follow-ups.", "-20% immediate scepter damage."),
        P("Bard", "Virtuoso", AscendencyEffect.Virtuoso, 15, 8803488u, 11440460u, 15326138u, new AscendencyTuning { Weapon = 85, Rally = true, Group = true, Heal = 10, Radius = 6f }, "Precise melodies empower the party.", "-15% personal weapon damage."),
        P("Bard", "Skald", AscendencyEffect.Skald, 15, 10702144u, 7634054u, 14209469u, new AscendencyTuning { WindowDamage = 15, Rally = true, Group = true, Vulnerability = 10, Radius = 4f }, "Aggressive songs fuel offensive windows.", "+10% incoming damage."),
        P("Bard", "Siren", AscendencyEffect.Siren, 15, 4433580u, 13818325u, 15050660u, new AscendencyTuning { Weapon = 90, Barrier = 35, Group = true, Weaken = true, Field = 6, Radius = 5f }, "Protective melodies weaken nearby enemies.", "-10% personal weapon damage.")
    };
}
