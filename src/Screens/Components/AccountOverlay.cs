/*
 * Shows a login button or the signed-in account's buttons inside one child container, which is
 * emptied and refilled on each change. The constructor picks the account view when LoginData is
 * stored. OnLogin, raised by a LoginContainer's login event, rebuilds the view between two tweens
 * of that container.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Extra;
using RenlaLio.Data;
using RenlaLio.Display;
using RenlaLio.Screens.Components.Containers;

namespace RenlaLio.Screens.Components;

public class AccountOverlay : Sprite
{
    private readonly Container _container = new Container();
    private readonly bool _transparentButtons;

    public AccountOverlay(bool transparentButtons = false)
    {
        _transparentButtons = transparentButtons;
        AddChild(_container);

        // CreateAccount can still fall back to the login view when no AccountData is stored.
        if (GlobalData.Contains<LoginData>())
        {
            CreateAccount();
            return;
        }

        CreateLogin();
    }

    public void OnLogin()
    {
        // The rebuild runs in the first tween's completion callback, so the buttons change between
        // the tween to 0 and the tween back to 1.
        GTween.Add(Tween.New(_container, Easing.Linear, 150, 0, EaseType.QuadOut, 0, () =>
        {
            CreateAccount();
            GTween.Add(Tween.New(_container, Easing.Linear, 150, 1, EaseType.QuadOut, 0, null));
        }));
    }

    private void CreateLogin()
    {
        _container.RemoveChildren();

        _container.AddChild(new TitleMenuButton("LOGIN", 112, 40, 20, () =>
        {
            var loginContainer = new LoginContainer();
            // The overlay switches itself to the account view when this login container reports a
            // login.
            loginContainer.AddEventListener<Event>(LoginContainer.LoginEvent, OnLogin);
            OverlayManager.Set(loginContainer);
        }, false, Alloy.UiLib.Enums.UiAnchor.RightCenter));
    }

    private void CreateAccount()
    {
        _container.RemoveChildren();

        var data = GlobalData.Get<AccountData>();
        if (data == null)
        {
            CreateLogin();
            return;
        }

        var offsetX = 0;
        if (!data.DiscordLinked)
        {
            _container.AddChild(new TitleMenuButton("Verify", 120, 44, 22, () =>
            {
                OverlayManager.Set(new VerifyContainer());
            }, draw: !_transparentButtons, anchor: _transparentButtons ? Alloy.UiLib.Enums.UiAnchor.RightCenter : Alloy.UiLib.Enums.UiAnchor.Center)
            {
                X = offsetX
            });

            // This is 120 for the Verify button plus a 12 gap, so the name button sits at X 132
            // when Verify is shown and at 0 otherwise.
            offsetX += 132;
        }

        var currentAccount = new TitleMenuButton(data.Name, 220, 40, 20, () =>
        {
            OverlayManager.Set(new CurrentAccountContainer());
        }, draw: !_transparentButtons, anchor: _transparentButtons ? Alloy.UiLib.Enums.UiAnchor.RightCenter : Alloy.UiLib.Enums.UiAnchor.Center)
        {
            X = offsetX
        };

        _container.AddChild(currentAccount);
    }
}
