/*
 * Contexts for graphics settings: title screen or in game, with TitleScreen at 0.
 */
namespace RenlaLio
{
    public enum GraphicsOptions
    {
        TitleScreen,
        InGame
    }
}
