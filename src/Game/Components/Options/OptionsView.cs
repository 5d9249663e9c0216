/*
 * The settings overlay: tabs for Help (the getting-started guide), Interface (font and scale) and
 * Controls (one key binding row for each input), opened on the named tab. Label and Button are the
 * shared text and button builders of the option pages; RefreshOptions asks every shown page to
 * reread the settings (after a key binding moved, for example).
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using OpenTK.Platform;
using RenlaLio.Display;
using RenlaLio.Game.Components.Options.OptionTypes;
using RenlaLio.Game.Objects;
using RenlaLio.State;
using RenlaLio.Ui.Components.Panels;

namespace RenlaLio.Game.Components.Options;

public sealed class OptionsView : Overlay
{
    /// <summary>
    /// Each shown view adds its Refresh to this signal on entering the stage and removes it on
    /// leaving, so dispatching it reaches only open views.
    /// </summary>
    public static readonly Signal RefreshOptions = new();

    private const int PanelWidth = 1000;
    private const int PanelHeight = 620;
    /// <summary>
    /// These names are the button captions, the keys of the switch in ShowTab and the values
    /// compared for the tab marks, so they must match in all three.
    /// </summary>
    private static readonly string[] Tabs = ["Help", "Interface", "Controls"];

    /// <summary>
    /// Everything is placed around the overlay's origin: the panel spans -500..500 by -310..310 and
    /// the page starts at (-457, -190).
    /// </summary>
    private readonly Sprite _page = new() { X = -PanelWidth / 2 + 43, Y = -PanelHeight / 2 + 120 };
    /// <summary>
    /// Holds only the key binding rows of the Controls tab; the Interface and Help views are not
    /// added, so Refresh and the Escape check see only key rows.
    /// </summary>
    private readonly List<Option> _options = [];
    private readonly Sprite[] _tabMarks = new Sprite[Tabs.Length];
    /// <summary>
    /// Kept so the key listener is removed from the stage it was added to.
    /// </summary>
    private Stage _stage;

    public OptionsView(string tab)
    {
        MouseEnabled = true;
        AddChild(new ColorRect(new ColorRectConfig
        {
            X = -PanelWidth / 2, Y = -PanelHeight / 2, Width = PanelWidth, Height = PanelHeight, Color = 0x1C1D21, Alpha = 0.97f, MouseEnabled = true
        }));
        AddChild(Label("SETTINGS", -PanelWidth / 2 + 43, -PanelHeight / 2 + 22, 30, 0xF1ECE4));
        for (int i = 0; i < Tabs.Length; i++)
        {
            var name = Tabs[i];
            int x = -PanelWidth / 2 + 43 + i * 170;
            // The name is a per-iteration local, so each button opens its own tab.
            AddChild(Button(name, x, -PanelHeight / 2 + 66, 160, 36, () => ShowTab(name)));
            _tabMarks[i] = AddChild(new ColorRect(new ColorRectConfig { X = x, Y = -PanelHeight / 2 + 104, Width = 160, Height = 3, Color = 0xD3796D }));
        }
        AddChild(Button("Close", PanelWidth / 2 - 163, -PanelHeight / 2 + 22, 120, 36, CloseOverlay));
        AddChild(_page);
        // A tab name not in Tabs opens Help.
        ShowTab(Array.IndexOf(Tabs, tab) >= 0 ? tab : Tabs[0]);

        AddEventListener(Event.AddedToStage, OnStageEnter);
        AddEventListener(Event.RemovedFromStage, OnStageExit);
    }

    public override bool DismissOnOutsideClick => true;

    private void OnStageEnter()
    {
        _stage = Stage;
        _stage.AddEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown);
        RefreshOptions.Add(Refresh);
        // Turned off while the view is on the stage and back on when it leaves.
        UserInput.SetManualFocus(false);
    }

    private void OnStageExit()
    {
        _stage?.RemoveEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown);
        _stage = null;
        RefreshOptions.Remove(Refresh);
        UserInput.SetManualFocus(true);
    }

    private void OnKeyDown(KeyboardEvent e)
    {
        // A key box waiting for a key takes Escape itself.
        if (e.Key == Key.Escape && !KeyCodeBoxWaiting()) CloseOverlay();
    }

    private bool KeyCodeBoxWaiting() => _options.OfType<KeyMapperOption>().Any(option => option.Waiting);

    private void ShowTab(string tab)
    {
        // Both the drawn page and the option list are emptied, so no row of the previous tab stays
        // refreshed or checked for Escape.
        _page.RemoveChildren();
        _options.Clear();
        for (int i = 0; i < Tabs.Length; i++) _tabMarks[i].Visible = Tabs[i] == tab;
        switch (tab)
        {
            case "Interface":
                _page.AddChild(new InterfaceOptionsView());
                break;
            case "Controls":
                _page.AddChild(Label("KEY BINDINGS", 0, 0, 16, 0xCDBFAD));
                _page.AddChild(Label("Click a box, then press the new key. A key taken by another action is cleared there.", 0, 26, 15, 0xB3ADA6));
                var inputs = Settings.Inputs;
                for (int i = 0; i < inputs.Count; i++)
                {
                    // Inputs fill columns of four, 460 apart: input 5 (i = 5) sits at X 460, Y 64
                    // + 52 = 116.
                    var option = new KeyMapperOption(inputs[i], inputs[i].Name, "") { X = i / 4 * 460, Y = 64 + i % 4 * 52 };
                    _options.Add(option);
                    _page.AddChild(option);
                }
                break;
            default:
                _page.AddChild(new GettingStartedView());
                break;
        }
        // Lets the new key rows read the current bindings right after they are built.
        Refresh();
    }

    private void Refresh()
    {
        foreach (var option in _options) option.Refresh();
    }

    public static SimpleText Label(string text, int x, int y, int size, uint color) =>
        new(new TextConfig
        {
            Text = text,
            X = x,
            Y = y,
            FontSize = size,
            FontType = FontType.Bold,
            Color = color,
            OutlineThickness = 1
        });

    /// <summary>
    /// A plate with a centred caption; a primary button is the accent colour.
    /// </summary>
    public static Sprite Button(string text, int x, int y, int width, int height, Action action, bool primary = false)
    {
        // The hover colour is a lighter shade of the base colour, swapped in on MouseOver and back
        // on MouseOut.
        uint color = primary ? 0xB5392Fu : 0x34353Bu, hover = primary ? 0xD0473Cu : 0x46474Eu;
        var button = new Sprite { X = x, Y = y, MouseEnabled = true };
        var plate = button.AddChild(new ColorRect(new ColorRectConfig { Width = width, Height = height, Color = color, MouseEnabled = true }));
        button.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = width / 2,
            Y = height / 2,
            FontSize = Math.Min(18, height / 2),
            FontType = FontType.Bold,
            Color = 0xF1ECE4,
            OutlineThickness = 1,
            Anchor = UiAnchor.Center,
            MaxWidth = width - 12
        }));
        button.AddEventListener(MouseEvent.MouseOver, () => plate.SetColor(hover, 1f));
        button.AddEventListener(MouseEvent.MouseOut, () => plate.SetColor(color, 1f));
        button.AddEventListener(MouseEvent.LeftClick, (Event args) =>
        {
            // Stops the click here so other listeners of the same event do not also act on it; the
            // click sound plays and the action, if there is one, runs.
            args.StopImmediatePropagation();
            Utils.SoundUtils.PlayButtonClick();
            action?.Invoke();
        });
        return button;
    }
}
