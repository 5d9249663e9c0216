/*
 * Shows queued dialogs one at a time on a display object that checks them every frame. Enqueue
 * adds to a static queue, and the per-frame handler starts the next dialog only when none is
 * current. Once the current dialog reports Closed, it is marked Finished and given a closing
 * tween. The tween's callback detaches it and clears the slot. The queue and current dialog are
 * static, so every instance shares them.
 */
using RenlaLio.Ui.Components.Dialogs;
using Alloy.UiLib.Core;
using Alloy.UiLib.Extra;

namespace RenlaLio.Display;

public sealed class DialogManager : Sprite
{
    private static readonly Queue<Dialog> Dialogs = new Queue<Dialog>();
    private static Dialog _current;

    public DialogManager()
    {
        AddEventListener(Event.EnterFrame, OnFrameEnter);
    }

    public static void Enqueue(Dialog dialog)
    {
        Dialogs.Enqueue(dialog);
    }   

    private void OnFrameEnter()
    {
        // When nothing is showing and nothing is queued, there is nothing to watch. A dialog that
        // was just started is checked in this same frame.
        if (_current == null && !TryStart())
            return;

        if (_current.State == DialogState.Closed)
            OnClosed();
    }

    private bool TryStart()
    {
        if (!Dialogs.TryDequeue(out var dialog))
            return false;

        // The dialog starts at zero alpha and is added as a child before a tween with target value
        // 1f runs over 250.
        _current = dialog;
        _current.Alpha = 0f;
        AddChild(_current);
        GTween.Add(Tween.New(_current, Easing.Linear, 250, 1f, EaseType.InOut, 0, null));
        return true;
    }

    private void OnClosed()
    {
        // Marking it Finished keeps the next frames from calling OnClosed again while the closing
        // tween runs. _current stays set until the callback, so the next dialog waits for it.
        _current.State = DialogState.Finished;
        GTween.Add(Tween.New(_current, Easing.Linear, 250, 0f, EaseType.InOut, 0, () =>
        {
            RemoveChild(_current);
            _current = null;
        }));
    }
}
