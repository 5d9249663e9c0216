/*
 * Holds the settings a vertical scrollbar is built from: its placement inside the owning panel,
 * content and viewport heights, whether it draws its own art, a change callback and the wheel
 * step. Defaults come from the explicit parameterless constructor.
 */
namespace RenlaLio.Ui.Components.Scrollbars;

/// <summary>
/// Configuration for a game-styled vertical scrollbar.
/// </summary>
public struct VerticalScrollBarConfig
{
    /// <summary>The X position relative to the panel that owns the scrollbar.</summary>
    public int X;

    /// <summary>The Y position relative to the panel that owns the scrollbar.</summary>
    public int Y;

    /// <summary>The total pixel width of the track and handle.</summary>
    public int Width;

    /// <summary>The total pixel height of the track.</summary>
    public int Height;

    /// <summary>The complete pixel height of the content being scrolled.</summary>
    public int TotalContentHeight;

    /// <summary>The pixel height of the visible viewport.</summary>
    public int VisibleContentHeight;

    /// <summary>
    /// Whether this instance should draw its own track and dragger art.
    /// </summary>
    public bool ShowChrome;

    /// <summary>Raised immediately as the user drops or drags the handle.</summary>
    public Action<int>? OnValueChanged;

    /// <summary>
    /// Lines to move for one mouse-wheel notch.
    /// <c>-1</c> uses the default step; use <c>0</c> to ignore the wheel on this scrollbar.
    /// </summary>
    public int ScrollStep;

    /// <summary>
    /// This constructor runs only for new VerticalScrollBarConfig();
    /// default(VerticalScrollBarConfig) or an array element skips it and leaves ShowChrome false
    /// and ScrollStep 0, which turns the mouse wheel off.
    /// </summary>
    public VerticalScrollBarConfig()
    {
        X = 0;
        Y = 0;
        Width = 0;
        Height = 0;
        TotalContentHeight = 0;
        VisibleContentHeight = 0;
        ShowChrome = true;
        OnValueChanged = null;
        ScrollStep = -1;
    }
}
