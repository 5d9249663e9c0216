/*
 * Dialog lifecycle states: Active at 0, then Closed and Finished.
 */
namespace RenlaLio.Ui.Components.Dialogs;

public enum DialogState
{
    Active,
    Closed,
    Finished
}
