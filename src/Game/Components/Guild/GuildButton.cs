/*
 * Button that adds a smooth scale response to pointer input: it grows slightly on hover, shrinks
 * on press, and stays at 1 while disabled.
 */
using Alloy.UiLib.Core;
using System;
using OpenTK.Mathematics;
using RenlaLio.Game.Components.Common;

namespace RenlaLio.Game.Components.Guild;

internal sealed class GuildButton : GameWindowButton
{
	public GuildButton(string text, int width, int height, Action action, int fontSize) : base(text, width, height, action, fontSize) => AddMotion();
	public GuildButton(string text, int width, int height, Action action, int fontSize, uint tint, uint hoverTint, uint pressedTint) : base(text, width, height, action, fontSize, tint, hoverTint, pressedTint, "") => AddMotion();

	private void AddMotion()
	{
		var target = 1f;
		var last = Main.GetTime();
		AddEventListener(MouseEvent.MouseOver, () => target = Enabled ? 1.015f : 1f);
		AddEventListener(MouseEvent.MouseOut, () => target = 1f);
		AddEventListener(MouseEvent.LeftDown, () => target = Enabled ? .97f : 1f);
		AddEventListener(MouseEvent.LeftUp, () => target = Enabled ? 1.015f : 1f);
		AddEventListener(Event.EnterFrame, () =>
		{
			var now = Main.GetTime();
			// Frame time in seconds, capped at 0.1 so a long stall doesn't jump the scale.
			var delta = Math.Clamp((now - last) / 1000.0, 0, .1);
			last = now;
			if (!Enabled) target = 1f;
			// Frame-rate independent exponential approach; at 60 fps each frame moves about 37% of
			// the remaining gap.
			var next = ScaleX + (target - ScaleX) * (float)(1 - Math.Exp(-28 * delta));
			ScaleX = ScaleY = Math.Abs(target - next) < .0005f ? target : next;
		});
	}
}
