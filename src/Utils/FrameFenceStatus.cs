/*
 * The state of a polled GPU frame fence: ready, still pending or failed.
 */
using OpenTK.Graphics.OpenGL;

namespace RenlaLio.Utils;

public enum FrameFenceStatus
{
    Ready,
    Pending,
    Failed
}
