/*
 * A vertical scrollbar beside a clipped viewport: a track with a handle sized by how much of the
 * content shows. Dragging the handle or turning the wheel over the viewport moves the value, in
 * content pixels from 0 to TotalContentHeight - VisibleContentHeight, and reports it through
 * OnValueChanged. With ShowChrome false the track is not drawn, only the handle.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;

namespace RenlaLio.Ui.Components.Scrollbars;

/// <summary>
/// The value runs from 0 to _maxValue, which is fixed at construction from the config's content
/// heights. The handle's position and the value are kept in step through SetValue, which both the
/// drag handlers and the viewport's wheel listener call. A drag is live from a left press on the
/// handle until OnRelease, which also runs when the bar leaves the stage.
/// </summary>
public sealed class VerticalScrollBar : Sprite
{
    private const int DefaultScrollStep = 40;
    private const int MinHandleHeight = 24;

    private readonly VerticalScrollBarConfig _config;
    private readonly ColorRect _handle;
    private readonly int _maxValue;
    private int _value;
    /// <summary>
    /// -1 means no drag is in progress, and OnDrag ignores moves while it holds.
    /// </summary>
    private int _grabOffset = -1;

    public VerticalScrollBar(Sprite viewport, VerticalScrollBarConfig config)
    {
        _config = config;
        X = config.X;
        Y = config.Y;
        _maxValue = Math.Max(0, config.TotalContentHeight - config.VisibleContentHeight);
        MouseEnabled = true;

        AddChild(new ColorRect(new ColorRectConfig
        {
            Width = config.Width, Height = config.Height, Color = 0x1C1D21,
            Alpha = config.ShowChrome ? 0.9f : 0f, MouseEnabled = true
        }));
        // The handle is sized to the visible share of the content: Height 300, visible 200 and
        // total 600 give 100, clamped to between 24 and Height.
        int handleHeight = config.TotalContentHeight <= 0 ? config.Height
            : Math.Clamp(config.Height * config.VisibleContentHeight / config.TotalContentHeight, MinHandleHeight, config.Height);
        _handle = AddChild(new ColorRect(new ColorRectConfig
        {
            Width = config.Width, Height = handleHeight, Color = config.ShowChrome ? 0x6A6D75 : 0x4A4C52, MouseEnabled = true
        }));

        _handle.AddEventListener(MouseEvent.LeftDown, () =>
        {
            _grabOffset = GetRelativeMousePosition().Y - _handle.Y;
            // The listeners go on the Stage so a drag keeps working after the pointer leaves the
            // bar.
            Stage.AddEventListener(MouseEvent.MouseMove, OnDrag, true);
            Stage.AddEventListener(MouseEvent.LeftUp, OnRelease, true);
        });
        AddEventListener(Event.RemovedFromStage, () => OnRelease(null));
        viewport.AddEventListener(MouseEvent.ScrollVertical, (MouseEvent e) =>
        {
            // A negative ScrollStep means the default of 40; zero turns the wheel off.
            int step = _config.ScrollStep < 0 ? DefaultScrollStep : _config.ScrollStep;
            if (step == 0 || _maxValue == 0) return;
            // A delta of +1 with step 40 lowers the value by 40, scrolling up.
            SetValue(_value - (int)MathF.Round(e.Delta) * step);
        });
    }

    private void OnDrag(MouseEvent args)
    {
        int travel = _config.Height - _handle.Height;
        if (_grabOffset < 0 || travel <= 0) return;
        int handleY = Math.Clamp(GetRelativeMousePosition().Y - _grabOffset, 0, travel);
        // With travel 200, handleY 50 and _maxValue 400, the value becomes 100.
        SetValue((int)MathF.Round(handleY / (float)travel * _maxValue));
    }

    private void OnRelease(MouseEvent args)
    {
        _grabOffset = -1;
        Stage?.RemoveEventListener(MouseEvent.MouseMove, OnDrag, true);
        Stage?.RemoveEventListener(MouseEvent.LeftUp, OnRelease, true);
    }

    private void SetValue(int value)
    {
        value = Math.Clamp(value, 0, _maxValue);
        int travel = _config.Height - _handle.Height;
        // The handle is placed even when the value is unchanged, so a clamped drag snaps it back.
        _handle.Y = _maxValue == 0 ? 0 : (int)MathF.Round(value / (float)_maxValue * travel);
        if (value == _value) return;
        _value = value;
        _config.OnValueChanged?.Invoke(value);
    }
}
