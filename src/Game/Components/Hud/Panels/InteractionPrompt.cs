/*
 * The prompt shown near an object the player can use: a dark plate with the interact key and the
 * action ("[E] Open Vault"). A click on it runs the action. IsHierarchyVisible tells whether a
 * sprite and all its parents are shown.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

namespace RenlaLio.Game.Components.Hud.Panels;

public sealed class InteractionPrompt : Sprite
{
    private const int Height = 34;
    private const int Padding = 12;

    private readonly ColorRect _background;
    private readonly SimpleText _text;

    public event Action Clicked;

    public int PromptWidth { get; private set; }
    public int PromptHeight => Height;

    public InteractionPrompt()
    {
        MouseEnabled = true;
        _background = AddChild(new ColorRect(new ColorRectConfig { Width = 100, Height = Height, Color = 0x17171B, Alpha = 0.9f, MouseEnabled = true }));
        AddChild(new ColorRect(new ColorRectConfig { Width = 3, Height = Height, Color = 0xE7C85A }));
        _text = AddChild(new SimpleText(new TextConfig
        {
            Text = "",
            X = Padding,
            Y = Height / 2,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = 0xF1ECE4,
            OutlineThickness = 1,
            Anchor = UiAnchor.CenterLeft
        }));
        AddEventListener(MouseEvent.LeftClick, (Event args) =>
        {
            args.StopImmediatePropagation();
            Clicked?.Invoke();
        });
    }

    public void SetText(string text)
    {
        _text.SetText(text);
        PromptWidth = (int)_text.Width + Padding * 2;
        _background.Resize(PromptWidth, Height);
    }

    public static bool IsHierarchyVisible(Sprite sprite)
    {
        if (sprite?.Stage == null) return false;
        for (Sprite current = sprite; current != null; current = current.Parent)
            if (!current.Visible) return false;
        return true;
    }
}
