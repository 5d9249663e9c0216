/*
 * Hosts at most one guild window, creates it in a requested mode, and lays it out to the latest
 * screen size. The window is closed and its inputs are released whenever it is replaced, closed
 * directly, or removed from the stage.
 */
using Alloy.UiLib.Core;

namespace RenlaLio.Game.Components.Guild;

public sealed class GuildWindowLayer : Sprite
{
	private GuildWindow? _window;
	public bool IsOpen => _window != null;
	/// <summary>
	/// Default size, used until the first Resize call.
	/// </summary>
	private int _screenWidth = 1280, _screenHeight = 720;

	public GuildWindowLayer() => AddEventListener(Event.RemovedFromStage, OnRemoved);

	public bool ContainsScreenPoint(OpenTK.Mathematics.Vector2i point) => _window?.IsInBounds(point) == true;

	public void Resize(int width, int height)
	{
		_screenWidth = width;
		_screenHeight = height;
		Layout();
	}

	public void Open(GuildWindowMode mode)
	{
		// Reopening in the current mode does nothing; a different mode rebuilds the window and
		// asks for fresh status.
		if (_window != null && _window.Mode == mode) return;
		Close();
		GuildState.RequestStatus();
		_window = new GuildWindow(Close, mode);
		AddChild(_window);
		Layout();
	}

	/// <summary>
	/// Opens the Overview without a status request, so a status reply can show the window without
	/// asking again.
	/// </summary>
	public void OpenFromStatus()
	{
		if (_window != null) return;
		_window = new GuildWindow(Close, GuildWindowMode.Overview);
		AddChild(_window);
		Layout();
	}

	public void Close()
	{
		if (_window == null) return;
		_window.DisposeInputs();
		RemoveChild(_window);
		_window = null;
	}

	private void Layout() => _window?.Layout(_screenWidth, _screenHeight);
	private void OnRemoved() => Close();
}
