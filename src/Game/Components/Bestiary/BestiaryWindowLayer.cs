/*
 * Hosts at most one BestiaryWindow and manages its lifetime: opening, closing, switching tabs and
 * laying it out to the stored screen size. Opening asks the bestiary state for fresh status, and
 * also the item album state unless the section is Achievements, before the window is built. When
 * the layer leaves the stage, the window is closed so its inputs are disposed.
 */
using RenlaLio.Game.Components.ItemAlbum;
using Alloy.UiLib.Core;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Bestiary;

public sealed class BestiaryWindowLayer : Sprite
{
    private BestiaryWindow? _window;

    public bool IsOpen => _window != null;

    public BestiarySection Section => _window?.Section ?? BestiarySection.Bestiary;

    /// <summary>
    /// Holds the last size passed to Resize so a window created later is laid out to it.
    /// </summary>
    private int _screenWidth = 1280;
    private int _screenHeight = 720;

    public BestiaryWindowLayer()
    {
        AddEventListener(Event.RemovedFromStage, OnRemoved, false);
    }

    public bool ContainsScreenPoint(Vector2i point) => _window?.IsInBounds(point) ?? false;

    public void Resize(int width, int height)
    {
        _screenWidth = width;
        _screenHeight = height;
        _window?.Layout(width, height);
    }

    public void Toggle()
    {
        if (_window == null) Open();
        else Close();
    }

    public void Open(BestiarySection section = BestiarySection.Bestiary)
    {
        if (_window != null)
        {
            if (_window.Section == section) return;
            // Moving between two sections that are not Achievements reuses the window through
            // SelectTab. Moving into or out of Achievements rebuilds it.
            if (_window.Section != BestiarySection.Achievements && section != BestiarySection.Achievements)
            {
                _window.SelectTab(section);
                return;
            }
            Close();
        }
        BestiaryState.RequestStatus();
        if (section != BestiarySection.Achievements) ItemAlbumState.RequestStatus();
        _window = new BestiaryWindow(Close, section, false);
        AddChild(_window);
        _window.Layout(_screenWidth, _screenHeight);
    }

    public void OpenForFamily(string family)
    {
        Open();
        // Open always leaves a window in place, either by reusing the current one or by building a
        // new one.
        _window!.OpenForFamily(family);
    }

    public void Close()
    {
        if (_window == null) return;
        // Inputs are disposed before the window is detached and dropped.
        _window.DisposeInputs();
        RemoveChild(_window);
        _window = null;
    }

    private void OnRemoved() => Close();
}
