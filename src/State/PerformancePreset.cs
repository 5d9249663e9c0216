/*
 * Performance presets, with Custom at 0 ahead of Low, Medium and High.
 */
namespace RenlaLio.State
{
    public enum PerformancePreset
    {
        Custom,
        Low,
        Medium,
        High,
    }
}
