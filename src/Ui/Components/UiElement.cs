/*
 * A sprite that follows the stage: OnAddedToStage and OnRemovedFromStage run as it joins and
 * leaves the stage, and OnResize runs once on joining with the stage's size and again on every
 * stage resize while it is staged.
 */
using Alloy.UiLib.Core;

namespace RenlaLio.Ui.Components;

public abstract class UiElement : Sprite
{
    private Stage _resizeSource;

    protected UiElement()
    {
        AddEventListener(Event.AddedToStage, Added);
        AddEventListener(Event.RemovedFromStage, Removed);
    }

    protected virtual void OnResize(ResizeEvent args) { }

    protected virtual void OnAddedToStage() { }

    protected virtual void OnRemovedFromStage() { }

    private void Added()
    {
        _resizeSource = Stage;
        _resizeSource.AddEventListener<ResizeEvent>(ResizeEvent.Resize, OnResize);
        OnAddedToStage();
        OnResize(new ResizeEvent(ResizeEvent.Resize, Stage.StageWidth, Stage.StageHeight));
    }

    private void Removed()
    {
        _resizeSource?.RemoveEventListener<ResizeEvent>(ResizeEvent.Resize, OnResize);
        _resizeSource = null;
        OnRemovedFromStage();
    }
}
