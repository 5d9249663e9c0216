/*
 * Hosts at most one ForgeWindow at a time and lays it out against the last screen size, which is
 * 1280x720 until Resize is called. Opening a window requests fresh forge status, and leaving the
 * stage closes the window.
 */
using Alloy.UiLib.Controls;
using Alloy.UiLib.Core;
using RenlaLio.Game.Components.Common;
using OpenTK.Mathematics;
using static RenlaLio.Game.Components.Forge.ForgeWindow;

namespace RenlaLio.Game.Components.Forge;

public sealed class ForgeWindowLayer : Sprite
{
    private ForgeWindow? _window;
    public bool IsOpen => _window is not null; private int _screenWidth = 1280; private int _screenHeight = 720;

    public ForgeWindowLayer()
    {
        AddEventListener(Event.RemovedFromStage, OnRemoved);
    }

    public bool ContainsScreenPoint(Vector2i point) => _window?.IsInBounds(point) == true;

    public void Resize(int width, int height) { _screenWidth = width; _screenHeight = height; Layout(); }

    /// <summary>
    /// Either the class or the id can match. Craft is checked first, then Enchant, then Dismantle,
    /// and null means the object is not a station.
    /// </summary>
    public static ForgeMode? StationModeFor(string objectClass, string objectId) =>
        objectClass is "CraftingAnvil" || objectId == "Crafting Anvil" ? ForgeMode.Craft :
        objectClass is "EnchantingTable" || objectId == "Enchanting Table" ? ForgeMode.Enchant :
        objectClass is "Forge" || objectId == "Forge Station" ? ForgeMode.Dismantle : null;

    public void Open(ForgeMode mode)
    {
        // Opening the mode already shown does nothing and skips the status request. A different
        // mode replaces the current window.
        if (_window?.Mode == mode) return;
        Close();
        ForgeState.RequestStatus();

        // Close is passed in so the window can dismiss itself through this layer.
        _window = new ForgeWindow(Close, mode); AddChild(_window); Layout();
    }

    public void Close()
    {
        if (_window is null) return; RemoveChild(_window); _window = null;
    }

    private void Layout()
    {
        _window?.Layout(_screenWidth, _screenHeight);
    }

    private void OnRemoved() => Close();
}
