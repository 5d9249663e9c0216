/*
 * Draws the title menu: a logo over a darkened offset shadow, a large play button, and a row of
 * navigation buttons at the bottom. A per-frame handler makes both logo layers pulse in opacity.
 * Pressing play asks for the character list when an account is already loaded and otherwise opens
 * the login overlay. When the screen is built, an application-failure flag left in global data is
 * consumed and shown as a retry dialog.
 */
using RenlaLio.AppEngine;
using RenlaLio.Data;
using RenlaLio.Display;
using RenlaLio.Screens.Components;
using RenlaLio.Screens.Components.Containers;
using RenlaLio.Screens.MapEditor;
using RenlaLio.Ui.Components.Dialogs;
using RenlaLio.Ui.Components.Graphics;
using RenlaLio.Utils;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using System;

namespace RenlaLio.Screens
{
    public class TitleScreen : ResponsiveTitleScreen
    {
        private const int LogoWidth = 420;
        private const int LogoHeight = 210;
        private const int LogoBaseY = 58;
        private const int PlayWidth = 460;
        private const int PlayHeight = 132;
        private const int PlayBottomMargin = 34;
        private const int CornerMargin = 8;
        private const double LogoAnimationMs = 5200;

        public const int PlayFontSize = 76;
        public const int FontSize = 35;

        /// <summary>
        /// Created once, and LayoutMenu adds it to the surface again each time, so its handler and
        /// its loading state survive a relayout. The logo layers are recreated on every layout.
        /// </summary>
        private readonly TitleMenuButton _play;
        private ParallaxLayer _logo;
        private ParallaxLayer _logoShadow;
        private bool _loading;

        public TitleScreen() : base(ScreenType.Title)
        {
            // Must exist before LayoutMenu runs, because LayoutMenu positions it.
            _play = new TitleMenuButton("PLAY", PlayWidth, PlayHeight, PlayFontSize, OnPlay, anchor: UiAnchor.Top);
            LayoutMenu();
            AddEventListener(Event.EnterFrame, AnimateLogo);
            CheckForAppFailure();
        }

        protected override void LayoutMenu()
        {
            // Clears everything and rebuilds it from LayoutWidth and LayoutHeight. With a width of
            // 1280, the logo X is (1280 - 420) / 2 = 430.
            Surface.RemoveChildren();

            var logoContainer = Surface.AddChild(new Container(new ContainerConfig
            {
                X = (LayoutWidth - LogoWidth) / 2,
                Y = LogoBaseY,
                Width = LogoWidth,
                Height = LogoHeight
            }));
            _logoShadow = logoContainer.AddChild(new ParallaxLayer(TextureType.Logo, 1249, 805, 0f, BackgroundFit.Contain, 1f, 0, 0));
            _logoShadow.Resize(LogoWidth, LogoHeight);
            // The shadow is moved 4 right and 8 down and tinted by the colour transform.
            _logoShadow.X += 4;
            _logoShadow.Y += 8;
            _logoShadow.Alpha = 0.58f;
            _logoShadow.ColorTransformation = new ColorTransform(0f, 0f, 0f, 0.85f);
            _logo = logoContainer.AddChild(new ParallaxLayer(TextureType.Logo, 1249, 805, 0f, BackgroundFit.Contain, 1f, 0, 0));
            _logo.Resize(LogoWidth, LogoHeight);

            _play.X = (LayoutWidth - PlayWidth) / 2;
            // Anchored to the bottom: with a layout height of 720, Y = 720 - 132 - 34 = 554.
            _play.Y = LayoutHeight - PlayHeight - PlayBottomMargin;
            Surface.AddChild(_play);

            Surface.AddChild(new TitleMenuButton("EDITOR", 142, 46, 22, () =>
                ScreenManager.FadeTo(new MapEditorScreen()),
                anchor: UiAnchor.TopLeft)
            {
                X = CornerMargin,
                Y = LayoutHeight - 46 - CornerMargin
            });
            Surface.AddChild(new TitleMenuButton("SERVERS", 142, 46, 22, () =>
                ScreenManager.FadeTo(new ServersTitleScreen()),
                anchor: UiAnchor.TopLeft)
            {
                // The left buttons are 142 wide and spaced 150 apart, which leaves 8-pixel gaps at
                // X = 8, 158 and 308.
                X = CornerMargin + 150,
                Y = LayoutHeight - 46 - CornerMargin
            });
            Surface.AddChild(new TitleMenuButton("LEGENDS", 142, 46, 22, () =>
                ScreenManager.FadeTo(new LegendsTitleScreen()),
                anchor: UiAnchor.TopLeft)
            {
                X = CornerMargin + 300,
                Y = LayoutHeight - 46 - CornerMargin
            });
            Surface.AddChild(new TitleMenuButton("EXIT", 118, 46, 22, () => Main.GameInstance.Exit(),
                anchor: UiAnchor.TopRight)
            {
                X = LayoutWidth - 118 - CornerMargin,
                Y = LayoutHeight - 46 - CornerMargin
            });
        }

        private void AnimateLogo()
        {
            if (Stage == null || _logo == null || _logoShadow == null) return;

            // One full cycle lasts LogoAnimationMs. The pulse runs from 0 to 1, starting at 0 and
            // peaking at 2600 ms, so the logo alpha spans 0.96 to 1.0 and the shadow alpha spans
            // 0.46 to 0.62.
            double time = Stage.GameTime.TotalMs / LogoAnimationMs * Math.PI * 2.0;
            float pulse = (float)(0.5 - Math.Cos(time) * 0.5);
            _logo.Alpha = 0.96f + pulse * 0.04f;
            _logoShadow.Alpha = 0.46f + pulse * 0.16f;
        }

        private void OnPlay()
        {
            // Ignores repeat presses while a request is in flight.
            if (_loading) return;

            // A request is sent only when both login data and an account with a positive id exist.
            // Otherwise the login overlay opens.
            if (GlobalData.Contains<LoginData>())
            {
                AccountData account = GlobalData.Get<AccountData>();
                if (account != null && account.AccountId > 0)
                {
                    _loading = true;
                    _play.SetEnabled(false);
                    _play.SetText("LOADING");
                    // The menu stays hidden until the response arrives.
                    Surface.Visible = false;
                    Overlay.Visible = false;
                    AddEventListener(AppRequests.GetCharList(), (AppResponse response) =>
                    {
                        // If the screen has already left the stage, the response is ignored.
                        if (Stage == null) return;

                        _loading = false;
                        _play.SetEnabled(true);
                        _play.SetText("PLAY");
                        // On failure the menu is shown again with an error dialog. On success the
                        // screen fades out without being restored.
                        if (!response.Success)
                        {
                            Surface.Visible = true;
                            Overlay.Visible = true;
                            DialogManager.Enqueue(new Dialog("Load Error", response.Message,
                                new DialogOption("Ok", null)));
                            return;
                        }

                        ScreenManager.FadeTo(new CharacterListScreen());
                    });
                    return;
                }
            }

            LoginContainer login = new LoginContainer();
            // The login event is handled by Overlay.OnLogin.
            login.AddEventListener(LoginContainer.LoginEvent, Overlay.OnLogin);
            OverlayManager.Set(login);
        }

        private void CheckForAppFailure()
        {
            if (!GlobalData.TryGet<AppRequestFailedFlag>(out var failed)) return;

            // The flag is removed before the dialog is shown, so each failure is reported once.
            GlobalData.Remove<AppRequestFailedFlag>();
            Audio.SfxChannel?.Play(SoundUtils.NormalizeEffectPath("error"));
            AddChild(new ScreenDarkenOverlay());
            // Retry fades to a new loading screen.
            DialogManager.Enqueue(new Dialog(failed.Message, "", new DialogOption("Retry",
                () => ScreenManager.FadeToScreen(new LoadingScreen(true)))));
        }
    }
}
