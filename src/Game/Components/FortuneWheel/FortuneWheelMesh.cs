/*
 * Untextured sprites that draw the fortune wheel's geometry. FortuneWheelMesh builds a ring slice
 * (an annular sector) from quads between an inner and an outer radius. FortuneWheelPointer is a
 * fixed triangle. Both fill their vertex and index arrays before calling SetGraphicsBuffer.
 */
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Rendering;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.FortuneWheel;

internal sealed class FortuneWheelMesh : Sprite
{
    public FortuneWheelMesh(float radius, float inner, double start, double arc, uint color)
    {
        TextureId = TextureType.NoTexture;
        SetColor(color);
        SetAnchor(UiAnchor.Center);
        // Segment count grows with the arc: 128 for a full circle and never below 2. A quarter arc
        // gives ceil(0.25 * 128) = 32 steps.
        int steps = Math.Max(2, (int)Math.Ceiling(arc / (Math.PI * 2) * 128));
        VertexData = new VertexUi[(steps + 1) * 2 + 1];
        Indices = new ushort[steps * 6];
        for (int i = 0; i <= steps; i++)
        {
            // Subtracting PI/2 makes angle 0 point straight up, since sin(-PI/2) = -1 on a y-down
            // screen.
            double angle = start + arc * i / steps - Math.PI / 2;
            Vector2 direction = new((float)Math.Cos(angle), (float)Math.Sin(angle));
            // Points are centred on (radius, radius), so the mesh fits a 2r box. With inner = 0,
            // all inner points meet at the centre and form a filled wedge.
            VertexData[i * 2] = new VertexUi(new Vector2(radius) + direction * inner);
            VertexData[i * 2 + 1] = new VertexUi(new Vector2(radius) + direction * radius);
            if (i == steps) continue;
            int index = i * 6, vertex = i * 2;
            // Each step makes two triangles: (inner i, outer i, outer i+1) and (inner i, outer
            // i+1, inner i+1).
            Indices[index] = (ushort)vertex;
            Indices[index + 1] = (ushort)(vertex + 1);
            Indices[index + 2] = (ushort)(vertex + 3);
            Indices[index + 3] = (ushort)vertex;
            Indices[index + 4] = (ushort)(vertex + 3);
            Indices[index + 5] = (ushort)(vertex + 2);
        }
        VertexData[^1] = new VertexUi(new Vector2(radius * 2));
        SetGraphicsBuffer();
    }
}

internal sealed class FortuneWheelPointer : Sprite
{
    public FortuneWheelPointer()
    {
        TextureId = TextureType.NoTexture;
        SetColor(0xf5d782);
        // A downward-pointing triangle 32 wide, with its tip at (16, 32).
        VertexData = new VertexUi[]
        {
            new(new Vector2(0, 0)), new(new Vector2(32, 0)), new(new Vector2(16, 32))
        };
        Indices = [0, 1, 2];
        SetGraphicsBuffer();
    }
}
