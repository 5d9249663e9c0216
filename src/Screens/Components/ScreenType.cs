/*
 * Screen kinds: Loading and Title, plus Other for the remaining cases.
 */
namespace RenlaLio.Screens.Components
{
    public enum ScreenType
    {
        Loading,
        Title,

        // not used when switching screens
        Other
    }
}
