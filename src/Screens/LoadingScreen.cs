/*
 * Runs the startup request and, except on a retry, asset loading in parallel. When the combined
 * task finishes, it switches straight to the title screen.
 */
using System.Threading.Tasks;

using RenlaLio.Assets;
using RenlaLio.AppEngine;
using RenlaLio.Display;
using RenlaLio.Screens.Components;

namespace RenlaLio.Screens;

public class LoadingScreen : TitleScreenBase
{
    public LoadingScreen(bool isRetry = false) : base(ScreenType.Loading)
    {
        var loadingTasks = new[]
        {
            AppRequests.Startup(),
            isRetry ? Task.CompletedTask : AssetParser.LoadAssetsAsync(),
        };
        
        AddEventListener(Task.WhenAll(loadingTasks), () =>
        {
            ScreenManager.SetScreen(new TitleScreen());
        });
    }
}
