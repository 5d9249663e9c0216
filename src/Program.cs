/*
 * The client's entry point: loads the local settings and runs the game window until it closes.
 * WriteDebugLog prints tagged diagnostic lines to the error stream.
 */
using RenlaLio.State;

namespace RenlaLio;

public static class Program
{
    public static void Main(string[] args)
    {
        Settings.Load();
        new Main(Settings.ScreenWidth, Settings.ScreenHeight).Run();
    }

    public static void WriteDebugLog(string tag, string message)
    {
        Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{tag}] {message}");
    }
}
