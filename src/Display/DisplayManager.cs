/*
 * Sets up the stage's fixed layers once and runs each frame's update and draw. ScreenManager's
 * static work runs first, and then the stage. Each stage pass is bracketed by FrameProfiler
 * timestamps.
 */
using RenlaLio.Game;
using Alloy.Common;
using Alloy.UiLib;
using Alloy.UiLib.Core;

namespace RenlaLio.Display;

public static class DisplayManager
{
    private static Stage _stage;

    public static void Init(Stage stage)
    {
        // Later calls are ignored, so the managers are never added twice.
        if (_stage != null) return;

        _stage = stage;
        // The order of these AddChild calls sets the children's order on the stage.
        _stage.AddChild(ScreenManager.FadeScreen);
        _stage.AddChild(new ScreenManager());
        _stage.AddChild(new OverlayManager());
        _stage.AddChild(new DialogManager());
        _stage.AddChild(new TooltipManager());
    }

    public static void Update(GameTime gameTime)
    {
        ScreenManager.Update(gameTime);
        // The timestamp is taken just before the stage update and given to the profiler after it.
        long uiUpdate = FrameProfiler.Timestamp();
        _stage.Update(gameTime);
        FrameProfiler.SetUiUpdate(uiUpdate);
    }

    public static void Draw(GameTime gameTime)
    {
        // The render counter is cleared at the start of every frame's draw.
        UiRender.LastRenderCount = 0;
        long screenDraw = FrameProfiler.Timestamp();
        ScreenManager.Draw(gameTime);
        FrameProfiler.SetScreenDraw(screenDraw);
        long uiDraw = FrameProfiler.Timestamp();
        _stage.Draw(gameTime);
        FrameProfiler.SetUiDraw(uiDraw);
    }
}
