// Stand-in for the engine library's Alloy.Common.GameTime, written for this project from the callers in src/.
namespace Alloy.Common;

// Frame clock: the window host sets both values before each frame.
public class GameTime
{
    public double TotalMs { get; set; }
    public double ElapsedMs { get; set; }
}
