// Stand-in for the engine's UI library (Alloy.UiLib.Core.TextButton), written for this project from the callers in src/.
// A clickable text label: a left click runs OnClicked.
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Enums;

namespace Alloy.UiLib.Core;

public class TextButtonConfig
{
    public string Text = "";
    public float FontSize = 16f;
    public float X, Y;
    public float OutlineThickness;
    public long Color = 0xFFFFFF;
    public UiAnchor Anchor = UiAnchor.TopLeft;
    public Action OnClicked;
}

public class TextButton : Sprite
{
    public TextButton(TextButtonConfig config)
    {
        config ??= new TextButtonConfig();
        X = (int)config.X;
        Y = (int)config.Y;
        MouseEnabled = true;
        SetAnchor(config.Anchor);
        AddChild(new SimpleText(new TextConfig
        {
            Text = config.Text, FontSize = config.FontSize, Color = config.Color, OutlineThickness = config.OutlineThickness
        }));
        var onClicked = config.OnClicked;
        AddEventListener(MouseEvent.LeftClick, () => onClicked?.Invoke());
    }
}
