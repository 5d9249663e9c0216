// Stand-in for the engine's UI library (Alloy.UiLib.BuiltIn.TextInput), written for this project from the callers in src/.
// A one-line input: a left click focuses it (a click elsewhere unfocuses it on the next frame); typed characters go
// to the focused input; Backspace deletes, Enter and Escape unfocus. Until something is typed it shows DefaultText.
using Alloy.UiLib.Core;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using OpenTK.Platform;

namespace Alloy.UiLib.BuiltIn;

public class InputConfig
{
    public float X, Y, Width;
    public float FontSize = 16f;
    public string DefaultText = "";
    public int MaxCharacters;
    public FontType FontType = FontType.Default;
    public float OutlineThickness;
    public long Color = 0xFFFFFF;
    public bool ShowBox = true;
    public bool NumbersOnly;
    public bool CenterText;
    public bool GroupNumberText;
    public long MaxNumber;
    public Action OnFocus, OnUnfocus, OnChange;
}

public class TextInput : Sprite
{
    private readonly InputConfig _config;
    private string _text = "";

    public bool IsDefaultText { get; private set; } = true;
    public bool IsFocused => Stage.FocusedInput == this;

    // The typed text, or the default text while that is shown.
    public string Text => IsDefaultText ? _config.DefaultText ?? "" : _text;

    public TextInput(InputConfig config)
    {
        _config = config ?? new InputConfig();
        X = (int)_config.X;
        Y = (int)_config.Y;
        MouseEnabled = true;
    }

    internal override RectF ContentRect() =>
        new(0, 0, _config.Width > 0 ? _config.Width : TextMetrics.Width(Text, _config.FontSize), _config.FontSize * BitmapFont.LineEm);

    public void SetText(string text)
    {
        _text = Limit(text ?? "");
        IsDefaultText = _text.Length == 0 && !IsFocused;
    }

    public void Focus()
    {
        // Focused again by a handler of the press that would blur it: it stays focused.
        if (IsFocused) { Stage?.KeepFocus(this); return; }
        Stage.FocusedInput?.UnFocus();
        Stage.FocusedInput = this;
        if (IsDefaultText)
        {
            IsDefaultText = false;
            _text = "";
        }
        _config.OnFocus?.Invoke();
    }

    // An empty input shows its default text again unless restoreDefault is false.
    public void UnFocus(bool restoreDefault = true)
    {
        if (!IsFocused) return;
        Stage.FocusedInput = null;
        if (restoreDefault && _text.Length == 0) IsDefaultText = true;
        _config.OnUnfocus?.Invoke();
    }

    internal void TypeChar(char c)
    {
        if (char.IsControl(c) || (_config.NumbersOnly && !char.IsDigit(c))) return;
        string next = Limit(_text + c);
        if (next == _text) return;
        _text = next;
        IsDefaultText = false;
        _config.OnChange?.Invoke();
    }

    internal void KeyDown(Key key, bool ctrl)
    {
        switch (key)
        {
            case Key.Backspace when _text.Length > 0:
                _text = _text[..^1];
                _config.OnChange?.Invoke();
                break;
            case Key.Enter or Key.KeypadEnter or Key.Escape:
                UnFocus();
                break;
        }
    }

    private string Limit(string text)
    {
        if (_config.MaxCharacters > 0 && text.Length > _config.MaxCharacters) text = text[.._config.MaxCharacters];
        if (_config.NumbersOnly && _config.MaxNumber > 0 && long.TryParse(text, out long n) && n > _config.MaxNumber)
            text = _config.MaxNumber.ToString();
        return text;
    }
}
