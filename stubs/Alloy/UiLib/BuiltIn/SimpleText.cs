// Stand-in for the engine's UI library (Alloy.UiLib.BuiltIn.SimpleText), written for this project from the callers in src/.
// Text is measured with a fixed-width metric: each character is 0.55 x FontSize wide, each line 1.2 x FontSize high;
// MaxWidth wraps at spaces.
using Alloy.UiLib.Core;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using EngineColor = Alloy.Engine.Common.Color;

namespace Alloy.UiLib.BuiltIn;

public class TextConfig
{
    public string Text = "";
    public float FontSize = 16f;
    public long Color = 0xFFFFFF;
    public float X, Y;
    public FontType FontType = FontType.Default;
    public FontFamilyType FontFamily = FontFamilyType.Primary;
    public float OutlineThickness;
    public long OutlineColor;
    public UiAnchor Anchor = UiAnchor.TopLeft;
    public float MaxWidth;
    public bool Shadow;
    public int ShadowOffsetX, ShadowOffsetY;
    public float ShadowAlpha;
    public long ShadowColor;
}

public class SimpleText : Sprite
{
    private float _fontSize;
    private readonly float _maxWidth;
    private string[] _lines = [];

    public string Text { get; private set; } = "";
    public int OverridePrimCount { get; set; } = -1;

    public EngineColor Color
    {
        get => new(TintColor);
        set => SetColor(((uint)value.R << 16) | ((uint)value.G << 8) | value.B, value.A / 255f);
    }

    public SimpleText(TextConfig config)
    {
        config ??= new TextConfig();
        _fontSize = config.FontSize;
        _maxWidth = config.MaxWidth;
        X = (int)config.X;
        Y = (int)config.Y;
        SetAnchor(config.Anchor);
        SetColor((uint)config.Color);
        SetText(config.Text);
    }

    public void SetText(string text)
    {
        Text = text ?? "";
        _lines = TextMetrics.Wrap(Text, _fontSize, _maxWidth);
    }

    public void SetFontSize(int size)
    {
        _fontSize = size;
        SetText(Text);
    }

    internal override RectF ContentRect() => _lines.Length == 0 || Text.Length == 0
        ? RectF.Empty
        : new RectF(0, 0, _lines.Max(l => TextMetrics.Width(l, _fontSize)), _lines.Length * _fontSize * BitmapFont.LineEm);
}

internal static class TextMetrics
{
    public static float Width(string line, float size) => line.Length * BitmapFont.AdvanceEm * size;

    public static string[] Wrap(string text, float size, float maxWidth)
    {
        var lines = new List<string>();
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            if (maxWidth <= 0 || Width(raw, size) <= maxWidth)
            {
                lines.Add(raw);
                continue;
            }
            string line = "";
            foreach (var word in raw.Split(' '))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && Width(next, size) > maxWidth)
                {
                    lines.Add(line);
                    line = word;
                }
                else line = next;
            }
            lines.Add(line);
        }
        return lines.ToArray();
    }
}
