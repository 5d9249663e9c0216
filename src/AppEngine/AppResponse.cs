/*
 * A success flag plus a message; the default instance has Success false and Message null. It
 * converts to the matching TaskState.
 */
namespace RenlaLio.AppEngine;

public struct AppResponse
{
    public bool Success;
    public string Message;

    public static implicit operator TaskState(AppResponse response) => response.Success ? TaskState.Success : TaskState.Failed;
}
