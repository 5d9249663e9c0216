/*
 * Shows at most one vault window over a shaded backdrop and keeps up to two hidden windows built
 * ahead of time, keyed by the vault's object id. Open takes a prepared window for that vault when
 * one exists and builds a new one otherwise, with Close as the window's callback. Resize stores
 * the screen size, and Layout re-centers the open window and lays out the prepared ones. Removal
 * from the stage closes the window and discards every prepared one.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Objects;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Vault;

public sealed class VaultWindowLayer : Sprite
{
    private const int MaxPreparedWindows = 2;
    private readonly ColorRect _shade;
    private Sprite? _window;
    private Entity? _vault;
    private readonly Dictionary<int, VaultWindow> _preparedWindows = [];
    /// <summary>
    /// These defaults match the shade's initial size until Resize is called.
    /// </summary>
    private int _screenWidth = 1280;
    private int _screenHeight = 720;

    public bool IsOpen => _window != null;

    public VaultWindowLayer()
    {
        _shade = new(new()
        {
            Width = 1280,
            Height = 720,
            Color = 0x00080808,
            Alpha = 0.420f,
            MouseEnabled = false
        }) { Visible = false };
        AddChild(_shade);
        AddEventListener<Event>(Event.RemovedFromStage, OnRemoved);
    }

    public void Open(Entity vault)
    {
        // Opening the vault already shown does nothing; opening a different vault closes the
        // current window first.
        if (vault == null || (_window != null && _vault == vault)) return;
        Close();
        _vault = vault;
        // A prepared window leaves the cache once shown, so a later Close removes it for good.
        if (_preparedWindows.Remove(vault.ObjectId, out var window))
        {
            _window = window;
            _window.Visible = true;
        }
        else
        {
            _window = new VaultWindow(vault, Close);
            AddChild(_window);
        }
        _shade.Visible = true;
        Layout();
    }

    /// <summary>Builds a hidden window ahead of opening; at most two are kept prepared.</summary>
    public void Prepare(Entity vault)
    {
        // Preparing is skipped while any window is open, for a vault already cached, or once two
        // are cached; extra requests are dropped, not queued.
        if (vault == null || _window != null || _preparedWindows.ContainsKey(vault.ObjectId)
            || _preparedWindows.Count >= MaxPreparedWindows) return;

        var window = new VaultWindow(vault, Close) { Visible = false };
        _preparedWindows[vault.ObjectId] = window;
        AddChild(window);
        Layout();
    }

    public void DiscardPrepared(Entity? vault = null)
    {
        if (vault != null)
        {
            if (!_preparedWindows.Remove(vault.ObjectId, out var staleWindow)) return;
            RemoveChild(staleWindow);
            return;
        }

        foreach (var preparedWindow in _preparedWindows.Values)
            RemoveChild(preparedWindow);
        _preparedWindows.Clear();
    }

    public void Close(Entity vault)
    {
        // Acts only if this vault is the one currently shown, so close requests for other vaults
        // are ignored.
        if (_vault == vault) Close();
    }

    public void Close()
    {
        if (_window == null) return;
        // Prepared windows are left untouched here.
        RemoveChild(_window);
        _window = null;
        _vault = null;
        _shade.Visible = false;
    }

    public bool ContainsScreenPoint(Vector2i point) => _window != null && _window.IsInBounds(point);

    public void Resize(int width, int height)
    {
        _screenWidth = width;
        _screenHeight = height;
        Layout();
    }

    private void Layout()
    {
        float chatWidth = 0f * Stage.ScreenScale.X;
        // The viewport width is clamped to at least 1.
        var viewportWidth = Math.Max(1, _screenWidth - (int)chatWidth);
        _shade.Resize(viewportWidth, _screenHeight);
        if (_window != null)
            GameWindowStyle.LayoutCentered(_window, viewportWidth, _screenHeight);
        // Prepared windows use their own Layout; once one is shown, Open calls Layout again and
        // the window is centered through GameWindowStyle.
        foreach (var preparedWindow in _preparedWindows.Values)
            preparedWindow.Layout(viewportWidth, _screenHeight);
    }

    private void OnRemoved()
    {
        Close();
        // Close removes the open window, then DiscardPrepared with no argument clears every cached
        // one.
        DiscardPrepared();
    }
}
