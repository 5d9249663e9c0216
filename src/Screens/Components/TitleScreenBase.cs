/*
 * Base of the menu screens: the menu background, animated on the loading and title screens, and
 * the account corner at the top right, hidden while loading.
 */
using Alloy.UiLib.Core;
using RenlaLio.Display;
using RenlaLio.Ui.Components.Graphics;

namespace RenlaLio.Screens.Components;

public abstract class TitleScreenBase : Screen
{
    private const int CornerMargin = 12;

    protected readonly AccountOverlay Overlay;

    protected TitleScreenBase(ScreenType type)
    {
        AddChild(new ScreenGraphic(type != ScreenType.Other));
        Overlay = AddChild(new AccountOverlay());
        Overlay.Visible = type != ScreenType.Loading;
        // The corner follows the stage edge and the overlay's width, which changes on login.
        AddEventListener(Event.EnterFrame, PlaceOverlay);
    }

    private void PlaceOverlay()
    {
        if (Stage == null) return;
        Overlay.X = Stage.StageWidth - (int)Overlay.Width - CornerMargin;
        Overlay.Y = CornerMargin;
    }
}
