/*
 * Shows a small outlined label for an item: its custom rarity prefix in the rarity color when it
 * has one, otherwise T plus its tier in white, such as T5.
 */
using Alloy.Engine.Common;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Assets.XmlStructs;

namespace RenlaLio.Ui.Components.Elements;

public class TierText : Sprite
{
    private SimpleText Tag;

    public TierText(ItemDesc desc)
    {
        Color color = Color.White;
        string tag;
        if (desc.HasCustomRarity)
        {
            color = new Color(desc.RarityColor);
            tag = desc.RarityPrefix;
        }
        else if (desc.Tier >= 0)
        {
            tag = "T" + desc.Tier.ToString();
        }
        else
        {
            // Items with neither are hidden, and Tag stays null.
            Visible = false;
            return;
        }

        Tag = new(new()
        {
            FontSize = 16,
            FontType = FontType.MyriadPro,
            Text = tag,
            OutlineColor = 0,
            OutlineThickness = 2
        });
        Tag.Color = color;
        AddChild(Tag);
    }
}
