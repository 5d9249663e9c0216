/*
 * Draws a horizontal HUD bar made of a black outline, a background, a trailing damage layer, a
 * tinted fill and centered value text. Callers push values through Update, UpdateAlwaysVisible or
 * UpdateFame. Each of these turns a ratio into a target pixel width through SetTargetFillWidth.
 * The EnterFrame handler then eases the displayed fill toward that target. For HP and MP labels, a
 * drop snaps the fill down at once, while the damage layer holds the old width for 180 ms and then
 * shrinks after it. Cached widths and text skip resizes and text updates that would change
 * nothing.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.State;
using RenlaLio.Ui.Components.Elements;
namespace RenlaLio.Game.Components.Hud;
public class StatusBar : Sprite {
    private readonly int _width;
    private readonly int _height;
    private ThreeSliceBarImage _fillBar;
    private ThreeSliceBarImage _backgroundBar;
    private ThreeSliceBarImage _damageBar;
    private SimpleText _label;
    private SimpleText _valueText;
    private SimpleText _gearBonusText;
    private SimpleText _exaltBonusText;
    /// <summary>
    /// Shared text style, vertically centred on the bar through Y = _height / 2 with a
    /// VerticalCenter|Left anchor. x sets the label's left padding, and value texts are recentred
    /// after their text is set.
    /// </summary>
    private TextConfig BarTextConfig(string text, float fontSize, FontType fontType, int x = 0) => new() {
        Text = text,
        FontSize = fontSize,
        FontType = fontType,
        X = x,
        Y = _height / 2,
        OutlineThickness = 1.0f,
        Color = 0xFFFFFF,
        OutlineColor = 0x000000,
        Shadow = true,
        ShadowColor = 0x000000,
        ShadowAlpha = 0.85f,
        ShadowOffsetX = 1,
        ShadowOffsetY = 1,
        Anchor = UiAnchor.VerticalCenter | UiAnchor.Left
    };

    public string labelString;
    private bool _mouseOver;
    private bool _initialized;
    private bool _damagePreviewEnabled;
    /// <summary>
    /// _displayFillWidth is what is drawn, _targetFillWidth is where it is heading, and
    /// _damageFillWidth is the trailing edge of the damage layer, all in pixels from 0 to _width.
    /// </summary>
    private float _displayFillWidth;
    private float _targetFillWidth;
    private float _damageFillWidth;
    private double _damageHoldMs;
    /// <summary>
    /// -1 can never equal a clamped width, so the first Apply call always resizes.
    /// </summary>
    private int _lastMainFillWidth = -1;
    private int _lastDamageX = -1;
    private int _lastDamageWidth = -1;
    /// <summary>
    /// Holds either plain text from SetValueText or a text|colour signature from SetValueParts,
    /// whichever ran last.
    /// </summary>
    private string _lastValueText = "";

    public StatusBar(int width, int height, uint color, uint backColor, uint outlineColor, string label) {
        _width = width;
        _height = height;
        // Called before any other child is added.
        AddBarAssetOutline();
        _backgroundBar = new ThreeSliceBarImage("Hud/BarBackground", _width, _height);
        AddChild(_backgroundBar);

        _damageBar = new ThreeSliceBarImage("Hud/BarBackground", _width, _height);
        // Hidden until ApplyDamageFill finds the committed width wider than the displayed fill.
        _damageBar.SetTint(0xFFFFFF, 1f, 3.2f, 0x202020);
        _damageBar.Visible = false;
        AddChild(_damageBar);

        _fillBar = new ThreeSliceBarImage("Hud/BarBackground", _width, _height);
        _fillBar.SetTint(GetVividFillColor(label, color), 1f, 3.35f, GetVividAdditiveColor(label));
        AddChild(_fillBar);

        labelString = label;
        // Damage preview only applies to labels starting with HP or MP, case-insensitively;
        // UpdateLabel recomputes it.
        _damagePreviewEnabled = IsHpOrMpLabel(label);
        _label = new SimpleText(BarTextConfig(label, 18f, FontType.BoldQuestUi, 4));
        AddChild(_label);

        _valueText = new SimpleText(BarTextConfig("", 18f, FontType.Regular, 0));
        AddChild(_valueText);

        _gearBonusText = new SimpleText(BarTextConfig("", 18f, FontType.Regular, 0));
        _gearBonusText.SetColor(0x55FF55);
        AddChild(_gearBonusText);

        _exaltBonusText = new SimpleText(BarTextConfig("", 18f, FontType.Regular, 0));
        _exaltBonusText.SetColor(0x4AA3FF);
        AddChild(_exaltBonusText);
        MouseEnabled = true;
        AddEventListener<MouseEvent>(MouseEvent.MouseOver, OnMouseOver, false);
        AddEventListener<MouseEvent>(MouseEvent.MouseOut, OnMouseOut, false);
        AddEventListener<Event>(Event.EnterFrame, OnFrameEnter, false);
    }

    public void Update(int val, int max, int boost = 0, int baseMax = -1, int level = -1, uint valueTextColor = 0xFFFFFF, int exaltBonus = 0) {
        // Math.Max(1, …) keeps the division defined when max + boost is zero or negative. For
        // example, val 50, max 80 and boost 20 give 100, so the fill is half of _width; values
        // above the max clamp to a full bar.
        var effectiveMax = Math.Max(1, max + boost);
        SetTargetFillWidth(_width * Math.Clamp(val / (float)effectiveMax, 0f, 1f), _damagePreviewEnabled);
        // Text is hidden on every call and shown again only while hovered or when
        // Settings.ToggleBarText is on.
        _valueText.Visible = false;
        _gearBonusText.Visible = false;
        _exaltBonusText.Visible = false;

        if (_mouseOver || Settings.ToggleBarText) {
            UpdateText(val, effectiveMax, boost, baseMax, level, valueTextColor, exaltBonus);
        }
    }

    /// <summary>
    /// Always shows the text and never previews damage.
    /// </summary>
    public void UpdateAlwaysVisible(int val, int max) {
        var effectiveMax = Math.Max(1, max);
        SetTargetFillWidth(_width * Math.Clamp(val / (float)effectiveMax, 0f, 1f), false);
        UpdateText(val, effectiveMax, 0, -1, -1, 0xFFFFFF, 0);
    }

    public void UpdateFame(int fame, int nextGoal) {
        // With no positive goal, the bar is drawn full and shows the fame value alone.
        if (nextGoal > 0) {
            SetTargetFillWidth(_width * Math.Clamp(fame / (float)nextGoal, 0f, 1f), false);
            SetValueText($"{fame}/{nextGoal}");
            return;
        }

        SetTargetFillWidth(_width, false);
        SetValueText(fame.ToString());
    }

    public void UpdateLabel(string label) {
        // Returning early on an unchanged label avoids redundant SetText calls.
        if (labelString == label) return;
        labelString = label;
        _damagePreviewEnabled = IsHpOrMpLabel(label);
        _label.SetText(label);
    }

    private void UpdateText(int val, int max, int boost, int baseMax, int level, uint valueTextColor, int exaltBonus) {
        _valueText.Visible = true;
        var text = "";

        if (Settings.ToggleLeftToMax) {
            // max here is the effective max including boost. For example, baseMax 75 and max 60 at
            // level 20 give num 15, so the suffix is |3. The default baseMax of -1 makes num
            // negative, which leaves the suffix off.
            var num = baseMax - max;
            if (level >= 20 && num > 0)
                text = $"|{Math.Ceiling(num / 5f)}";
        }

        var baseText = max > 0 ? $"{val}/{max}{text}" : $"{val}";
        SetValueParts(baseText, valueTextColor, boost, exaltBonus);
    }

    private void SetTargetFillWidth(float fillWidth, bool previewDamage) {
        fillWidth = Math.Clamp(fillWidth, 0f, _width);
        // On the first call all three widths are set equal, so the bar appears without easing or a
        // damage strip.
        if (!_initialized) {
            _initialized = true;
            _targetFillWidth = fillWidth;
            _displayFillWidth = fillWidth;
            _damageFillWidth = fillWidth;
            ApplyMainFill((int)MathF.Round(_displayFillWidth));
            ApplyDamageFill();
            return;
        }

        var previousTarget = _targetFillWidth;
        _targetFillWidth = fillWidth;

        // A drop of more than half a pixel snaps the fill down. The damage edge takes the larger
        // of the old target and its current width, so quick repeated hits accumulate, and each hit
        // restarts the 180 ms hold. Rises only move the target and are eased in OnFrameEnter.
        if (previewDamage && fillWidth < previousTarget - 0.5f) {
            _displayFillWidth = fillWidth;
            _damageFillWidth = Math.Max(previousTarget, _damageFillWidth);
            _damageHoldMs = 180;
            ApplyMainFill((int)MathF.Round(_displayFillWidth));
            ApplyDamageFill();
        }
    }

    private void OnFrameEnter() {
        if (!_initialized) return;

        // Clamping to 100 ms stops a long stall from jumping the bar in a single frame.
        var elapsedMs = Math.Clamp(Stage.GameTime.ElapsedMs, 0, 100);
        // Per-60-fps-frame factors: shrinking closes 28% of the gap and growing closes 16%.
        var displaySmoothing = _targetFillWidth < _displayFillWidth ? 0.28f : 0.16f;
        _displayFillWidth = Approach(_displayFillWidth, _targetFillWidth, displaySmoothing, elapsedMs);
        ApplyMainFill((int)MathF.Round(_displayFillWidth));

        // The hold counts down first; the damage edge starts approaching the fill only after it
        // reaches zero.
        if (_damageHoldMs > 0) {
            _damageHoldMs = Math.Max(0, _damageHoldMs - elapsedMs);
        } else {
            _damageFillWidth = Approach(_damageFillWidth, _displayFillWidth, 0.08f, elapsedMs);
        }

        // Keeps the damage edge from lagging behind a fill that is growing, for example when
        // healing.
        if (_damageFillWidth < _displayFillWidth) {
            _damageFillWidth = _displayFillWidth;
        }

        ApplyDamageFill();
    }

    /// <summary>
    /// Frame-rate-independent exponential ease. steps is elapsed time in 60 fps frames, and alpha =
    /// 1 - (1 - f)^steps; for example, f 0.16 over 33.3 ms gives 2 steps and alpha ≈ 0.294. Gaps
    /// under 0.05 snap to the target, and the 0.1 floor still moves a little when zero time has
    /// elapsed.
    /// </summary>
    private static float Approach(float current, float target, float frameFactorAt60Fps, double elapsedMs) {
        if (Math.Abs(current - target) < 0.05f) return target;
        var steps = Math.Max(0.1f, (float)(elapsedMs / (1000.0 / 60.0)));
        var alpha = 1f - MathF.Pow(1f - frameFactorAt60Fps, steps);
        return current + (target - current) * alpha;
    }

    private void ApplyMainFill(int fillWidth) {
        fillWidth = Math.Clamp(fillWidth, 0, _width);
        // Skips ResizeClipped when the rounded width has not changed.
        if (_lastMainFillWidth == fillWidth) return;
        _lastMainFillWidth = fillWidth;
        _fillBar.ResizeClipped(fillWidth, _width, _height);
    }

    /// <summary>
    /// The damage layer is clipped to the full committed width from x = 0, while the fill, added
    /// after it, covers 0 to displayWidth. For example, committed 120 and display 80 give a 40 px
    /// strip; equal widths hide the layer and reset its cache.
    /// </summary>
    private void ApplyDamageFill() {
        var committedWidth = Math.Clamp((int)MathF.Round(_damageFillWidth), 0, _width);
        var displayWidth = Math.Clamp((int)MathF.Round(_displayFillWidth), 0, _width);
        var missingDisplayWidth = Math.Max(0, committedWidth - displayWidth);
        _damageBar.Visible = missingDisplayWidth > 0;

        if (!_damageBar.Visible) {
            _lastDamageX = -1;
            _lastDamageWidth = -1;
            return;
        }

        // The x and width pair fixes committedWidth, so matching both means the previous resize
        // still holds.
        if (_lastDamageX == displayWidth && _lastDamageWidth == missingDisplayWidth) return;
        _lastDamageX = displayWidth;
        _lastDamageWidth = missingDisplayWidth;
        _damageBar.X = 0;
        _damageBar.ResizeClipped(committedWidth, _width, _height);
    }

    private void SetValueText(string text) {
        _valueText.Visible = true;
        _gearBonusText.Visible = false;
        _exaltBonusText.Visible = false;
        if (_lastValueText == text) return;
        _lastValueText = text;
        _valueText.SetText(text);
        // Centres using the width measured after SetText.
        _valueText.X =  _width / 2 - _valueText.Width / 2;
    }

    private void SetValueParts(string mainText, uint mainColor, int gearBonus, int exaltBonus) {
        // Including the hex colour means a colour-only change still refreshes the text.
        var valueSignature = $"{mainText}|{mainColor:X}";

        _gearBonusText.Visible = false;
        _exaltBonusText.Visible = false;

        if (_lastValueText != valueSignature) {
            _lastValueText = valueSignature;
            _valueText.SetText(mainText);
            _valueText.SetColor(mainColor);
        }

        // Recentres on every call, even when the text is unchanged.
        _valueText.X = _width / 2 - _valueText.Width / 2;
    }

    private void OnMouseOver() { _mouseOver = true; }
    private void OnMouseOut() { _mouseOver = false; }

    private void AddBarAssetOutline() {
        (int x, int y)[] offsets = [(-1, 0), (1, 0), (0, -1), (0, 1)];

        // Four black copies shifted one pixel left, right, up and down form an outline around the
        // bar's shape.
        foreach (var (x, y) in offsets) {
            var outline = new ThreeSliceBarImage("Hud/BarBackground", _width, _height) {
                X = x,
                Y = y
            };
            outline.SetTint(0x000000, 1f, 1f, 0x000000);
            AddChild(outline);
        }
    }

    /// <summary>
    /// HP, MP and Fame prefixes get fixed colours. Any other label uses the caller's colour, or
    /// green when that colour is 0.
    /// </summary>
    private static uint GetVividFillColor(string label, uint fallback) {
        if (IsHpLabel(label)) return 0xD93A3A;
        if (label.StartsWith("MP", StringComparison.OrdinalIgnoreCase)) return 0x0878C9;
        if (label.StartsWith("Fame", StringComparison.OrdinalIgnoreCase)) return 0xD56B00;

        return fallback != 0 ? fallback : 0x55C83DU;
    }

    /// <summary>
    /// Additive tint paired with each fill colour, matched by the same label prefixes.
    /// </summary>
    private static uint GetVividAdditiveColor(string label) {
        if (IsHpLabel(label)) return 0x300000;
        if (label.StartsWith("MP", StringComparison.OrdinalIgnoreCase)) return 0x001A35;
        if (label.StartsWith("Fame", StringComparison.OrdinalIgnoreCase)) return 0x301200;
        return 0x143000;
    }

    private static bool IsHpLabel(string label) {
        return label.StartsWith("HP", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsHpOrMpLabel(string label) {
        return IsHpLabel(label) || label.StartsWith("MP", StringComparison.OrdinalIgnoreCase);
    }
}
