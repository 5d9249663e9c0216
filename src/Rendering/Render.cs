/*
 * Collects the draw work of one frame that does not go through the sprite vertex list: ground
 * tile models and object shadows. The map clears it at the start of each world frame; the engine
 * stand-in draws nothing, so the lists are only counted (DebugStats shows them).
 */
using RenlaLio.Rendering.VertexData;

namespace RenlaLio.Rendering;

public static class Render
{
    public static readonly List<VertexModel> Models = [];
    public static readonly List<ShadowData> Shadows = [];

    public static void DrawModel(VertexModel model) => Models.Add(model);

    public static void DrawShadow(ShadowData shadow) => Shadows.Add(shadow);

    public static void Clear()
    {
        Models.Clear();
        Shadows.Clear();
    }
}
