/*
 * Records where a model's indices start in the shared index buffer and its primitive count.
 */
using AlloyEngine;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace RenlaLio.Assets;

public readonly struct ModelInfo
{
    public readonly int IndexOffset;
    public readonly int PrimitiveCount;

    public ModelInfo(int index, int count)
    {
        IndexOffset = index;
        PrimitiveCount = count;
    }
}
