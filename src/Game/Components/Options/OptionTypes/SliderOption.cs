/*
 * A labelled slider over a float setting between min and max: the knob follows a press on the
 * track and the drag, the value shows as a percentage, and every change goes to the callback.
 * The setting is saved when the knob is let go.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.State;
using RenlaLio.State.SettingTypes;

namespace RenlaLio.Game.Components.Options.OptionTypes;

public sealed class SliderOption : Option
{
    private const int TrackWidth = 340;
    private const int TrackY = 40;
    private const int KnobSize = 18;

    private readonly ValueSetting<float> _setting;
    private readonly Action<float> _onChange;
    private readonly float _min;
    private readonly float _max;
    private readonly ColorRect _fill;
    private readonly ColorRect _knob;
    private readonly SimpleText _value;
    /// <summary>
    /// The stage the drag listeners were added to, kept so EndDrag can take them off there even
    /// after the slider has left the stage and Stage is null.
    /// </summary>
    private Stage _dragStage;

    public SliderOption(ValueSetting<float> setting, string label, Action<float> onChange, float min, float max)
        : base(setting, null, null)
    {
        _setting = setting;
        _onChange = onChange;
        _min = min;
        _max = max;
        AddChild(OptionsView.Label(label, 0, 0, 16, 0xCDBFAD));
        _value = AddChild(OptionsView.Label("", TrackWidth - 40, 0, 16, 0xF1ECE4));
        var track = AddChild(new ColorRect(new ColorRectConfig { X = 0, Y = TrackY - 4, Width = TrackWidth, Height = 8, Color = 0x3A3A3F, MouseEnabled = true }));
        _fill = AddChild(new ColorRect(new ColorRectConfig { X = 0, Y = TrackY - 4, Width = 1, Height = 8, Color = 0xD3796D }));
        _knob = AddChild(new ColorRect(new ColorRectConfig { Y = TrackY - KnobSize / 2, Width = KnobSize, Height = KnobSize, Color = 0xF1ECE4, MouseEnabled = true }));
        track.AddEventListener(MouseEvent.LeftDown, BeginDrag);
        _knob.AddEventListener(MouseEvent.LeftDown, BeginDrag);
        // Leaving the stage mid-drag ends the drag without saving.
        AddEventListener(Event.RemovedFromStage, EndDrag);
        Refresh();
    }

    public override void Refresh()
    {
        // The setting is mapped onto 0..1 of the track and clamped: with min 0, max 2 and value
        // 0.5, t is 0.25 and the knob centre sits at x = 85.
        float t = Math.Clamp((_setting.Value - _min) / (_max - _min), 0f, 1f);
        int x = (int)(t * TrackWidth);
        _fill.Resize(Math.Max(1, x), 8);
        // The knob is centred on the value, so at either end it overhangs the track by half its
        // size.
        _knob.X = x - KnobSize / 2;
        // The label shows the value itself times 100, not the position between min and max: with
        // min 0.5 and max 2, a value of 1 reads 100%.
        _value.SetText($"{MathF.Round(_setting.Value * 100)}%");
    }

    public override void SetDisabled(bool val)
    {
        // Only BeginDrag checks the flag, so disabling refuses new presses.
        _disabled = val;
        Alpha = val ? 0.5f : 1f;
    }

    private void BeginDrag()
    {
        if (_disabled || Stage == null) return;
        _dragStage = Stage;
        // Listening on the stage lets the drag follow the pointer off the track and catches the
        // release wherever it happens.
        _dragStage.AddEventListener<MouseEvent>(MouseEvent.MouseMove, OnDrag, true);
        _dragStage.AddEventListener<MouseEvent>(MouseEvent.LeftUp, OnRelease, true);
        // A press on the track moves the knob there at once.
        SetFromPointer();
    }

    private void OnDrag(MouseEvent e) => SetFromPointer();

    private void OnRelease(MouseEvent e)
    {
        SetFromPointer();
        EndDrag();
        // The settings are written only once, on release, not on every move.
        Settings.SaveSettings();
    }

    private void EndDrag()
    {
        _dragStage?.RemoveEventListener<MouseEvent>(MouseEvent.MouseMove, OnDrag, true);
        _dragStage?.RemoveEventListener<MouseEvent>(MouseEvent.LeftUp, OnRelease, true);
        _dragStage = null;
    }

    /// <summary>
    /// The value is rounded to whole percents.
    /// </summary>
    private void SetFromPointer()
    {
        // The pointer X is taken relative to the slider and clamped, so dragging past either end
        // pins the value at min or max.
        float t = Math.Clamp(GetRelativeMousePosition().X / (float)TrackWidth, 0f, 1f);
        // The value is rounded to hundredths: at t = 0.333 between 0 and 1 it becomes 0.33.
        float value = MathF.Round((_min + t * (_max - _min)) * 100f) / 100f;
        // Moves within the same hundredth make no callback.
        if (value == _setting.Value) return;
        _onChange(value);
        // Refresh draws from _setting.Value, so the knob moves only as far as the callback has
        // changed the setting.
        Refresh();
    }
}
