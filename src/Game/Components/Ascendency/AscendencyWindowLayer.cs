/*
 * Hosts at most one AscendencyWindow tied to the NPC that opened it, and keeps the last screen
 * size for centering it. Opening for another NPC replaces the window. Leaving the stage closes it.
 */
using RenlaLio.Game.Objects;
using Alloy.UiLib.Core;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Ascendency;

public sealed class AscendencyWindowLayer : Sprite
{
    private AscendencyWindow _window;
    private Entity _npc;
    /// <summary>
    /// 1280x720 is used until Resize supplies the real screen size.
    /// </summary>
    private int _screenWidth = 1280, _screenHeight = 720;

    public bool IsOpen => _window != null;

    public AscendencyWindowLayer()
    {
        AddEventListener(Event.RemovedFromStage, OnRemoved);
    }

    public void Open(Entity npc)
    {
        // A null NPC, or the NPC whose window is already open, changes nothing.
        if (npc == null || (_window != null && _npc == npc)) return;
        Close();
        _npc = npc;
        // The window gets Close as its close action, so its own close button also clears the NPC.
        _window = new AscendencyWindow(Close);
        AddChild(_window);
        Layout();
    }

    public void Close(Entity npc)
    {
        // Only the NPC that opened the window can close it this way.
        if (_npc == npc) Close();
    }

    public void Close()
    {
        if (_window == null) return;
        RemoveChild(_window);
        _window = null;
        _npc = null;
    }

    public bool ContainsScreenPoint(Vector2i point) => _window != null && _window.IsInBounds(point);

    public void Resize(int width, int height)
    {
        _screenWidth = width;
        _screenHeight = height;
        Layout();
    }

    private void Layout() => _window?.Layout(_screenWidth, _screenHeight);

    private void OnRemoved() => Close();
}
