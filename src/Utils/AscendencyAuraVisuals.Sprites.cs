/*
 * Appends the aura stamps of one layer as vertices, taking each stamp's frame from a glyph table.
 */
using System;
using System.Collections.Generic;

using Alloy.Common.Structs;

using RenlaLio.Rendering.VertexData;

using OpenTK.Mathematics;

using Common.Game;

namespace RenlaLio.Utils;

public static partial class AscendencyAuraVisuals
{
    /// <summary>
    /// Stamps of other layers and stamps whose glyph is outside the table are skipped. Returns the
    /// number of vertices added.
    /// </summary>
    public static int AppendSprites(List<VertexObject> targets,
        ReadOnlySpan<AscendencyAuraSprite> stamps, AtlasData[] glyphs, AscendencyAuraLayer layer,
        Vector3 basePosition, float cameraAngle, float depth, float opacity, float footprint)
    {
        int count = 0;
        foreach (ref readonly AscendencyAuraSprite stamp in stamps)
        {
            if (stamp.Layer != layer || (uint)stamp.Glyph >= (uint)glyphs.Length)
                continue;
            targets.Add(CreateVertex(stamp, glyphs[stamp.Glyph], basePosition, cameraAngle, depth, opacity, footprint));
            count++;
        }
        return count;
    }
}
