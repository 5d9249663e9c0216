/*
 * A success flag plus a message; the default instance has Success false and Message null.
 */
namespace RenlaLio.AppEngine;

public struct AppResponse
{
    public bool Success;
    public string Message;
}
