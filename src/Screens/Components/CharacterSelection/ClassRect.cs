/*
 * Holds the selected class's wheel index and type, and displays that class's portrait at 160 ×
 * 160, centered on the container origin.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Enums;

namespace RenlaLio.Screens.Components.CharacterSelection;

public class ClassRect : Container
{
    public int CharacterIndex;
    public ushort Type;

    public ClassRect(int characterIndex, ushort type)
    {
        CharacterIndex = characterIndex;
        Type = type;

        var texture = new ObjectRect(new ObjectRectConfig
        {
            Texture = ClassPortraitTexture.Get(type),
            Width = 160,
            Height = 160,
            Anchor = UiAnchor.Center,
        });
        AddChild(texture);
    }
}
