/*
 * The game instance: on load it starts audio, applies the interface appearance, builds the display
 * stack on the stage and shows the loading screen; every frame it updates and draws the display.
 */
using System.Diagnostics;
using Alloy.Common;
using Alloy.Common.Structs;
using Alloy.UiLib.Data;
using AlloyEngine;
using Microsoft.Extensions.Logging;
using RenlaLio.Display;
using RenlaLio.Screens;
using RenlaLio.State;

namespace RenlaLio;

public sealed class Main : GameWindow
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static Main GameInstance { get; private set; }
    public static GameTime GameTime { get; private set; } = new();
    public static Atlas Atlas { get; private set; }

    private readonly ILoggerFactory _loggerFactory = LoggerFactory.Create(_ => { });

    public Main(int width, int height) : base(width, height, "RenlaLio")
    {
        GameInstance = this;
    }

    /// <summary>
    /// Milliseconds since the client started.
    /// </summary>
    public static double GetTime() => Clock.Elapsed.TotalMilliseconds;

    protected override void OnLoad()
    {
        Atlas = new Atlas();
        Audio.Init(_loggerFactory, AppContext.BaseDirectory);
        Audio.Start();
        Audio.ApplySavedVolumes();
        InterfaceAppearance.Initialize(new BitmapFamily("Chronotype"), new BitmapFamily("Myriad"));
        DisplayManager.Init(Stage);
        ScreenManager.SetScreen(new LoadingScreen());
    }

    protected override void OnUpdate(GameTime gameTime)
    {
        GameTime = gameTime;
        DisplayManager.Update(gameTime);
    }

    protected override void OnRender(GameTime gameTime)
    {
        DisplayManager.Draw(gameTime);
    }

    protected override void OnUnload()
    {
        Audio.Stop();
        _loggerFactory.Dispose();
    }
}
