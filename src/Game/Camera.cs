/*
 * The world view: centred on the local player, turned by the camera angle and scaled by the zoom
 * (50 pixels per world unit at zoom 1). WorldToScreen projects a world point, its Z lifting it up
 * the screen, and says whether it falls inside the viewport.
 */
using OpenTK.Mathematics;
using RenlaLio.State;

namespace RenlaLio.Game;

public static class Camera
{
    public const float PixelsPerUnit = 50f;

    /// <summary>
    /// The world point at the centre of the screen.
    /// </summary>
    public static Vector2 Position;

    /// <summary>
    /// The viewport's size in pixels.
    /// </summary>
    public static Vector2 Viewport = new(1280, 720);

    public static float CameraAngle => (float)Settings.CameraAngle;

    public static float Scale => PixelsPerUnit * (float)Settings.CameraZoom;

    public static void Update(Vector2 focus, int width, int height)
    {
        Position = focus;
        Viewport = new Vector2(width, height);
    }

    public static bool WorldToScreen(Vector3 world, out Vector2 screen)
    {
        float dx = world.X - Position.X, dy = world.Y - Position.Y;
        float sin = MathF.Sin(CameraAngle), cos = MathF.Cos(CameraAngle);
        float x = dx * cos - dy * sin;
        float y = dx * sin + dy * cos;
        screen = new Vector2(Viewport.X / 2f + x * Scale, Viewport.Y / 2f + (y - world.Z) * Scale);
        return screen.X >= 0 && screen.Y >= 0 && screen.X < Viewport.X && screen.Y < Viewport.Y;
    }

    /// <summary>
    /// The world point (on the ground) under a screen point.
    /// </summary>
    public static Vector2 ScreenToWorld(Vector2 screen)
    {
        float x = (screen.X - Viewport.X / 2f) / Scale, y = (screen.Y - Viewport.Y / 2f) / Scale;
        float sin = MathF.Sin(-CameraAngle), cos = MathF.Cos(-CameraAngle);
        return Position + new Vector2(x * cos - y * sin, x * sin + y * cos);
    }
}
