/*
 * How an account-server request ended. An AppResponse converts to it, so a task listener can
 * compare its response with TaskState.Success.
 */
namespace RenlaLio.AppEngine;

public enum TaskState
{
    Failed,
    Success
}
