/*
 * Stores one message as global data, set at construction.
 */
namespace RenlaLio.Data;

public class AppRequestFailedFlag : IGlobalData
{
    public readonly string Message;

    public AppRequestFailedFlag(string message) => Message = message;
}
