/*
 * Describes how each item rarity tier is drawn and finds a tier by its name or short code. Five
 * tiers take their name and colour from Common.Game.ItemRarityCatalog through FromCatalog. One
 * tier is written inline. All six sit in the static Entries array that TryGet scans. Each tier has
 * a three-stop gradient, and GetGradientColor maps a position from 0 to 1 onto it by blending
 * channel by channel in LerpColor.
 */
using System;
using System.Linq;

namespace RenlaLio.Assets.XmlStructs
{
    public readonly record struct ItemRarityVisual(
        string Name,
        string Prefix,
        uint Color,
        uint GradientStart,
        uint GradientMiddle,
        uint GradientEnd,
        string Source)
    {
        /// <summary>
        /// Looked up in the catalog on every read; a name the catalog does not know gives 0.
        /// </summary>
        public int Rank =>
            Common.Game.ItemRarityCatalog.TryGet(Name, out Common.Game.ItemRarityDefinition definition)
                ? definition.Rank
                : 0;

        private static ItemRarityVisual FromCatalog(string name, string prefix)
        {
            if (!Common.Game.ItemRarityCatalog.TryGet(name, out Common.Game.ItemRarityDefinition definition))
                throw new InvalidOperationException("Unknown item rarity: " + name);

            // Masking keeps only the low 24 bits, which drops the alpha byte and leaves the plain
            // RGB form that LerpColor splits into channels.
            uint color = definition.ColorArgb & 0xFFFFFF;
            return new ItemRarityVisual(
                definition.Name,
                prefix,
                color,
                LerpColor(color, 0x172132, 0.38f),
                color,
                LerpColor(color, 0xFFFFFF, 0.68f),
                $"Native encounter rewards from arenas {definition.FirstArena}-{definition.LastArena}");
        }

        /// <summary>
        /// Built in this order when the type is first used. Because FromCatalog throws on an
        /// unknown name, one missing catalog entry makes the whole type fail to initialize.
        /// </summary>
        private static readonly ItemRarityVisual[] Entries =
        {
            FromCatalog("Rare", "RA"),
            FromCatalog("Epic", "EP"),
            FromCatalog("Legendary", "LG"),
            FromCatalog("Mythical", "MY"),
            FromCatalog("Divine", "DV"),
            new ItemRarityVisual("Talisman", "TL", 0xF3BC2E, 0xD88A12, 0xF3BC2E, 0xFFF08A, "Bosses and dedicated talisman rewards"),
        };

        public static bool TryGet(string rarity, out ItemRarityVisual visual)
        {
            foreach (ItemRarityVisual entry in Entries)
            {
                // Input is trimmed and compared without regard to case against both Name and
                // Prefix, so " epic " and "ep" both match. The first entry in array order wins,
                // and a null rarity never matches and ends in false.
                if (!string.Equals(rarity?.Trim(), entry.Name, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(rarity?.Trim(), entry.Prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                visual = entry;
                return true;
            }

            visual = default;
            return false;
        }

        public static uint GetGradientColor(string rarity, float amount)
        {
            // An unknown tier returns 0xFFFFFF rather than failing.
            if (!TryGet(rarity, out ItemRarityVisual visual))
                return 0xFF_FF_FF;

            amount = Math.Clamp(amount, 0f, 1f);
            // The lower half blends start to middle and the upper half blends middle to end, each
            // rescaled to 0–1. For example, amount 0.75 gives (0.75 − 0.5) × 2 = 0.5, a halfway
            // blend of middle and end.
            return amount < 0.5f
                ? LerpColor(visual.GradientStart, visual.GradientMiddle, amount * 2f)
                : LerpColor(visual.GradientMiddle, visual.GradientEnd, (amount - 0.5f) * 2f);
        }

        public uint GetGradientColor(float amount)
        {
            amount = Math.Clamp(amount, 0f, 1f);
            return amount < 0.5f
                ? LerpColor(GradientStart, GradientMiddle, amount * 2f)
                : LerpColor(GradientMiddle, GradientEnd, (amount - 0.5f) * 2f);
        }

        private static uint LerpColor(uint from, uint to, float amount)
        {
            byte fromR = (byte)((from >> 16) & 0xFF);
            byte fromG = (byte)((from >> 8) & 0xFF);
            byte fromB = (byte)(from & 0xFF);
            byte toR = (byte)((to >> 16) & 0xFF);
            byte toG = (byte)((to >> 8) & 0xFF);
            byte toB = (byte)(to & 0xFF);
            // Each channel is rounded, not truncated: going from 16 to 32 at 0.5 gives 24.
            byte r = (byte)Math.Round(fromR + (toR - fromR) * amount);
            byte g = (byte)Math.Round(fromG + (toG - fromG) * amount);
            byte b = (byte)Math.Round(fromB + (toB - fromB) * amount);
            return ((uint)r << 16) | ((uint)g << 8) | b;
        }
    }
}
