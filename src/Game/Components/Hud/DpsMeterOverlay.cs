/*
 * Parses damage readout payloads that arrive as text messages and shows the result as a label
 * above the targeted enemy. TryHandleText passes each message to a static DpsReadoutState, which
 * validates, formats and timestamps the sample, then records the target entity and the local
 * player if the target exists and matches. Each Update hides the label, then drops the readout
 * when the target or player stops being current, the client is connecting or reconnecting, or the
 * eight-second window ends. Otherwise it places the text above the target's head or name label at
 * the faded alpha. State and tracked entities are static, so every overlay instance shares one
 * readout.
 */
using System;
using System.Globalization;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Pipelines;
using RenlaLio.Game.Components.Hud.Panels;
using RenlaLio.Game.Objects;
using RenlaLio.Networking;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Hud;

/// <summary>
/// Client state for incoming damage readout text. Expiry is based on the
/// local client time at text receipt.
/// </summary>
public sealed class DpsReadoutState
{
    /// <summary>
    /// Only this prefix can be parsed. The older "__dps__|" prefix still counts as a payload in
    /// IsPayload, but TryParse rejects it, so Handle resets the state.
    /// </summary>
    public const string Prefix = "__dps2__|";
    public const int VisibleAfterMs = 8000;
    public const int FadeMs = 600;

    public string Text { get; private set; } = "";
    public DpsReadoutSample Sample { get; private set; }
    public bool HasSample { get; private set; }
    /// <summary>
    /// Increases whenever the displayed text changes or Reset clears existing content, so the
    /// overlay calls SetText only when needed.
    /// </summary>
    public long Revision { get; private set; }

    private long _receivedAt;

    public static bool IsPayload(string? text)
        => text is not null && (text.StartsWith(Prefix, StringComparison.Ordinal) || text.StartsWith("__dps__|", StringComparison.Ordinal));

    /// <summary>
    /// Returns true for any payload, including invalid ones, which are consumed and reset the
    /// state. It returns false only for ordinary text, which the caller can then handle elsewhere.
    /// </summary>
    public bool Handle(string? text, long nowMs)
    {
        if (!IsPayload(text))
            return false;
        if (nowMs < 0 || !TryParse(text!, out var sample))
        {
            Reset();
            return true;
        }

        // An identical sample keeps the text and Revision unchanged but still refreshes the
        // receipt time, which restarts the visible window.
        if (!HasSample || sample != Sample)
        {
            Sample = sample;
            Text =
                $"Time: {sample.Seconds.ToString("0.0", CultureInfo.InvariantCulture)}s  |  Damage: {Format(sample.Damage)}\n" +
                $"{Format(sample.Dps)} DPS";
            Revision++;
        }

        HasSample = true;
        _receivedAt = nowMs;
        return true;
    }

    public void Reset()
    {
        if (HasSample || Text.Length > 0)
            Revision++;
        HasSample = false;
        Sample = default;
        Text = "";
        _receivedAt = 0;
    }

    /// <summary>
    /// With 8000 ms visible and a 600 ms fade: an age of 7400 ms gives 1, 7700 ms gives 300 / 600 =
    /// 0.5, and 8000 ms or more gives 0. A clock earlier than the receipt time also gives 0.
    /// </summary>
    public float Opacity(long nowMs)
    {
        if (!HasSample || nowMs < _receivedAt)
            return 0f;
        var age = nowMs - _receivedAt;
        if (age >= VisibleAfterMs)
            return 0f;
        return age <= VisibleAfterMs - FadeMs ? 1f : (VisibleAfterMs - age) / (float)FadeMs;
    }

    /// <summary>
    /// The payload after the prefix must be exactly four '|' fields: a non-zero int id, a non-zero
    /// unsigned ushort type, a positive digits-only long damage value and finite non-negative
    /// seconds. A fifth field makes Split return 5, so it is rejected. The whole text may be at
    /// most 160 characters.
    /// </summary>
    public static bool TryParse(string? text, out DpsReadoutSample sample)
    {
        sample = default;
        if (text is null || text.Length > 160 || !text.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        var s = text.AsSpan(Prefix.Length);
        Span<Range> parts = stackalloc Range[5];
        if (s.Split(parts, '|') != 4)
            return false;
        if (!int.TryParse(s[parts[0]], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) || id == 0)
            return false;
        if (!ushort.TryParse(s[parts[1]], NumberStyles.None, CultureInfo.InvariantCulture, out var type) || type == 0)
            return false;
        if (!long.TryParse(s[parts[2]], NumberStyles.None, CultureInfo.InvariantCulture, out var core) || core <= 0)
            return false;
        // A seconds value of 0 is allowed. A positive value so small that damage divided by it is
        // not finite is rejected.
        if (!double.TryParse(s[parts[3]], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            || !double.IsFinite(seconds) || seconds < 0 || seconds > TimeSpan.MaxValue.TotalSeconds
            || (seconds > 0 && !double.IsFinite(core / seconds)))
        {
            return false;
        }
        sample = new DpsReadoutSample(id, type, core, seconds);
        return true;
    }

    /// <summary>
    /// Large values are scaled with up to two decimals, so 1500 gives "1.5K" and 2000000 gives
    /// "2M". Values under 1000 keep one decimal.
    /// </summary>
    private static string Format(double value)
        => value switch
        {
            >= 1_000_000_000 => (value / 1_000_000_000).ToString("0.##", CultureInfo.InvariantCulture) + "B",
            >= 1_000_000 => (value / 1_000_000).ToString("0.##", CultureInfo.InvariantCulture) + "M",
            >= 1_000 => (value / 1_000).ToString("0.##", CultureInfo.InvariantCulture) + "K",
            _ => value.ToString("0.#", CultureInfo.InvariantCulture)
        };
}

/// <summary>
/// Projects the latest personal damage over a valid targeted enemy for a fixed
/// eight-second client countdown measured from text receipt.
/// </summary>
public sealed class DpsMeterOverlay : Sprite
{
    private static readonly DpsReadoutState State = new();
    private readonly SimpleText _text;
    /// <summary>
    /// -1 never equals a Revision, which starts at 0, so the first shown frame always sets the
    /// text.
    /// </summary>
    private long _renderedRevision = -1;
    private static Entity? _target;
    private static Entity? _player;

    public DpsMeterOverlay()
    {
        MouseEnabled = false;
        _text = new SimpleText(new TextConfig
        {
            Text = "",
            FontSize = 14,
            FontType = FontType.Regular,
            Color = 0xFFFFFF,
            Anchor = UiAnchor.BottomCenter,
            OutlineThickness = 1f,
            OutlineColor = 0,
            Shadow = true
        });
        ((Sprite)_text).MouseEnabled = false;
        AddChild(_text);
        Visible = false;
    }

    public static bool TryHandleText(string? text)
    {
        // Receipt time is the local millisecond tick count, the same clock Update uses for
        // Opacity.
        if (!State.Handle(text, Environment.TickCount64))
            return false;
        var sample = State.Sample;
        // Any of these conditions clears the readout, but the payload was still consumed, so the
        // method returns true.
        if (!State.HasSample || Map.LocalPlayer is null || Client.IsReconnecting || Client.IsConnecting
            || !Map.Entities.TryGetValue(sample.TargetId, out var target)
            || !DpsReadoutTarget.Matches(sample, target))
        {
            Reset();
            return true;
        }

        _target = target;
        _player = Map.LocalPlayer;

        return true;
    }

    private static void Reset()
    {
        State.Reset();
        _player = null;
        _target = null;
    }

    public void Update()
    {
        // Hidden by default every frame. Only a completed placement at the end makes the label
        // visible.
        Visible = false;
        if (!State.HasSample)
            return;
        // Compares the stored target and player with the fresh entity lookup and the current local
        // player through DpsReadoutTarget.IsCurrent.
        if (!Map.Entities.TryGetValue(State.Sample.TargetId, out var target)
            || !DpsReadoutTarget.IsCurrent(State.Sample, _target, target, _player, Map.LocalPlayer)
            || Client.IsReconnecting || Client.IsConnecting)
        {
            Reset();
            return;
        }
        var opacity = State.Opacity(Environment.TickCount64);
        if (opacity <= 0f)
        {
            Reset();
            return;
        }
        // These checks only hide the label for this frame without resetting, so it reappears if
        // the target comes back into view before the window ends.
        if (Stage is null || Parent is not HudView parent || EncounterPresentation.IsCinematic
            || _target.RenderBaseType?.Visible != true
            || !Map.IsWorldPositionCurrentlyVisible(_target.Position.X, _target.Position.Y)
            || !InteractPanel.TryGetSpriteHead(_target, out var head))
        {
            return;
        }
        // Uses the name label's Y as the anchor when it lies higher on screen than the head.
        if (parent.TryGetWorldObjectLabelBounds(_target, out var label))
            head.Y = MathF.Min(head.Y, label.Y);

        if (_renderedRevision != State.Revision)
        {
            _text.SetText(State.Text);
            _renderedRevision = State.Revision;
        }

        // TryPlace receives the head point, the camera viewport, the parent's offset and scale,
        // and the text size. On failure the label stays hidden this frame.
        if (!DpsReadoutLayout.TryPlace(
            head,
            new Vector2(Camera.Viewport.X, Camera.Viewport.Y),
            new Vector2(parent.X, parent.Y),
            parent.Scale,
            new Vector2(((Sprite)_text).Width, ((Sprite)_text).Height),
            out var position))
        {
            return;
        }
        var x = (int)MathF.Round(position.X);
        var y = (int)MathF.Round(position.Y);
        // Position and alpha are assigned only when they change.
        if (X != x) X = x;
        if (Y != y) Y = y;
        if (Alpha != opacity) Alpha = opacity;
        Visible = true;
    }
}
