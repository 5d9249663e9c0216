/*
 * Shows details for the selected class: its name, description, starting loadout, starting ability
 * and level-one base stats. Update is polled with the wheel's current selection and rebuilds every
 * child only when the class type changes. A vertical divider splits the panel into a loadout
 * column and a text column.
 */
using Alloy.Audio;
using Alloy.Common;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

using RenlaLio.Assets;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Screens.Components.CharacterSelection;
using RenlaLio.Ui.Components.Tooltips;
using RenlaLio.Utils;

using OpenTK.Mathematics;

using static System.Math;

namespace RenlaLio.Screens.Components.CharacterSelection;

public class ClassInfo : Container
{
    private const int ClassInfoWidth = 816 + 30 + 30 + 36;
    
    private const int ClassInfoHeight = 358;

    private ushort _selectedType;

    public ClassInfo()
        : base(new ContainerConfig { Width = ClassInfoWidth, Height = ClassInfoHeight })
    {

    }

    /// <summary>
    /// A null selection leaves the current contents unchanged. A redraw happens only when the type
    /// differs from the one last drawn.
    /// </summary>
    public void Update(GameTime time, ClassRect? selected)
    {
        if (selected == null)
        {
            return;
        }

        if (_selectedType != selected.Type)
        {
            _selectedType = selected.Type;
            Draw();
        }
    }

    private void Draw()
    {
        // All children are discarded on every redraw. If the type has no object properties, the
        // panel is left empty.
        RemoveChildren();

        if (!ObjectLibrary.TypeToObjectProps.TryGetValue(_selectedType, out var classProps))
        {
            return;
        }

        var items = new ItemDesc[4];
        var slotTypes = new List<int>();
        // The loop always builds four slots. A missing or null equipment entry becomes item 0, and
        // a missing slot type becomes 0.
        for (var i = 0; i < 4; i++)
        {
            items[i] = ObjectLibrary.GetItem(classProps.Equipment.Count > i ? classProps.Equipment[i] ?? 0 : (ushort)0);
            slotTypes.Add(classProps.SlotTypes.Count > i ? classProps.SlotTypes[i] : 0);
        }

        MenuUi.Rect(this, 390, 18, 1, 322, 0x3B3D43);

        MenuUi.Text(this, "CLASS", 416, 18, 13, 0xAEB1B8);
        MenuUi.Text(this, classProps.DisplayName, 416, 37, 32, 0xFFFFFF, UiAnchor.TopLeft, 464);
        MenuUi.Rect(this, 416, 75, 72, 2, 0xB52D2D);
        AddParagraph(classProps.Description, 416, 88, 464, 57);

        MenuUi.Text(this, "STARTING LOADOUT", 195, 247, 14, 0xAEB1B8, UiAnchor.Center);
        // The grid is centered horizontally on x = 195, the same center as the loadout heading
        // above it.
        var equipment = AddChild(new EquippedGrid(items, slotTypes, readOnly: false));
        equipment.X = 195 - equipment.Width / 2;
        equipment.Y = 272;

        // The ability shown is the second starting item.
        var ability = items[1];

        MenuUi.Text(this, "ABILITY", 416, 158, 13, 0xAEB1B8);
        MenuUi.Text(this, ability?.DisplayName ?? "Ability", 416, 178, 23, 0xFF645C, UiAnchor.TopLeft, 464);
        var abilityPurposes = ability == null ? "" : string.Join(". ", EquipmentToolTip.GetAbilityPurposeLines(ability));
        // Ability purpose lines are joined with ". " and closed with a final period. If there are
        // none, the item description is shown, and without an item a fixed placeholder is used.
        AddParagraph(!string.IsNullOrWhiteSpace(abilityPurposes) ? abilityPurposes + "." : ability?.Description ?? "No starting ability.", 416, 210, 464, 38);
        if (ability != null)
        {
            MenuUi.Text(this, $"MP {ability.AbilityMpCost}   |   Cooldown {ability.Cooldown:0.##}s", 416, 252, 16, 0xAABED9);
        }

        MenuUi.Text(this, "BASE STATS / LEVEL 1", 416, 281, 14, 0xAEB1B8);
        // Without player properties, the panel stops after the stats heading.
        if (classProps.PlayerProperties is not { } playerProperties)
        {
            return;
        }

        var stats = new (string Label, int Value, ushort Sprite)[]
        {
            ("HP", playerProperties.Hp, 0xAE9),
            ("MP", playerProperties.Mp, 0xAEA),
            ("ATK", playerProperties.Attack, 0xA1F),
            ("DEF", playerProperties.Defense, 0xA20),
            ("SPD", playerProperties.Speed, 0xA21),
            ("DEX", playerProperties.Dexterity, 0xA4C),
            ("VIT", playerProperties.Vitality, 0xA34),
            ("WIS", playerProperties.Wisdom, 0xA35),
        };
        // The eight stats form a 4 × 2 grid of 116 by 27 pixel cells. For example, i = 5 is column
        // 1, row 1, at x 532 and y 332.
        for (var i = 0; i < stats.Length; i++)
        {
            var column = i % 4;
            var row = i / 4;
            var x = 416 + column * 116;
            var y = 305 + row * 27;
            AddChild(new ObjectRect(new ObjectRectConfig
            {
                Texture = TextureHelper.FromGameAtlas(stats[i].Sprite),
                X = x,
                Y = y,
                Width = 20,
                Height = 20,
                GlowEnabled = false,
            }));
            var label = MenuUi.Text(this, stats[i].Label, x + 24, y + 2, 14, i == 0 ? 0xED8D99u : i == 1 ? 0x9BB9EAu : 0xB6ABB1u);
            // The value starts 5 px after its label. Its max width is the cell's remaining space
            // after the icon and label, so longer labels leave less room.
            MenuUi.Text(this, stats[i].Value.ToString(), x + 24 + label.Width + 5, y, 18, 0xFFFFFF, UiAnchor.TopLeft, 84 - label.Width - 5);
        }
    }

    private void AddParagraph(string text, int x, int y, int width, int height)
    {
        var label = AddChild(new SimpleText(new TextConfig
        {
            Text = text ?? "",
            X = x,
            Y = y,
            FontSize = 18,
            FontType = FontType.Default,
            MaxWidth = width,
            Color = 0xD1C8CD,
        }));

        // Overflowing text is scaled down uniformly to fit the height, which also narrows it. A 76
        // px tall paragraph in a 38 px box gets scale 0.5.
        if (label.Height > height)
        {
            label.Scale = new Vector2((float)height / label.Height);
        }
    }
}
