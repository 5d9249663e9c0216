/*
 * The sprites of one object or ground type, read from its XML: a fixed Texture, or an
 * AnimatedTexture sheet (with a Mask sheet of the same layout for dyes), an optional
 * EditorTexture, and the names of the atlas files they came from. Each texture element holds a
 * File and an Index into that atlas file.
 */
using System.Xml.Linq;
using Alloy.Common.Structs;
using Alloy.Engine.Common;

namespace RenlaLio.Assets;

using Utils = Alloy.Common.Utils;

public class TextureData
{
    public readonly AtlasData Texture;
    public readonly bool HasTexture;
    public readonly AtlasData Mask;
    public readonly AnimatedTextures AnimatedTextures;
    public readonly AnimatedTextures AnimatedMasks;
    public readonly AtlasData? EditorTexture;
    public readonly List<string> SourceFiles = new();
    /// <summary>
    /// Colour channels the mask dyes: 1 the first, 2 the second, 3 both; 0 without a mask.
    /// </summary>
    public readonly int MaskChannels;
    /// <summary>
    /// The sprite's main colour; transparent while the atlas gives no pixels to measure.
    /// </summary>
    public readonly Color DominantColor;

    public bool HasAnimationData => AnimatedTextures != null;

    public bool HasAnyTexture => HasTexture || HasAnimationData || EditorTexture.HasValue;

    /// <summary>
    /// True when the sheet has its own idle frames, more than one standing frame per direction.
    /// </summary>
    public bool HasNativeSkinAnimation => AnimatedTextures?.IdleFrames > 1;

    public TextureData(XElement xml)
    {
        if (xml.Element("Texture") is { } texture)
        {
            Texture = Read(texture);
            HasTexture = true;
        }
        if (xml.Element("AnimatedTexture") is { } animated)
        {
            var idleFrames = Math.Max(1, Utils.GetValue<int>(animated, "IdleFrames", 1));
            AnimatedTextures = new AnimatedTextures(File(animated), Utils.GetValue<int>(animated, "Index"), idleFrames);
            if (xml.Element("Mask") is { } animatedMask)
                AnimatedMasks = new AnimatedTextures(File(animatedMask), Utils.GetValue<int>(animatedMask, "Index"), idleFrames);
        }
        if (xml.Element("Mask") is { } mask)
        {
            Mask = Read(mask);
            MaskChannels = Utils.GetAttribute<int>(mask, "channels", 3);
        }
        if (xml.Element("EditorTexture") is { } editor)
            EditorTexture = Read(editor);
    }

    private AtlasData Read(XElement element) => Main.Atlas.GetAtlasData(File(element), Utils.GetValue<int>(element, "Index"));

    private string File(XElement element)
    {
        var file = Utils.GetValue<string>(element, "File");
        if (!SourceFiles.Contains(file))
            SourceFiles.Add(file);
        return file;
    }
}

/// <summary>
/// A character-style sheet: from Index on, the frames facing right, then down, then up, each
/// direction being its idle frames followed by two walking and two attacking frames. Facing left
/// mirrors the right frames.
/// </summary>
public class AnimatedTextures
{
    public const int MoveFrames = 4;

    public readonly int IdleFrames;
    public readonly AtlasData[] FaceRight;
    public readonly AtlasData[] FaceDown;
    public readonly AtlasData[] FaceUp;

    public AnimatedTextures(string file, int index, int idleFrames)
    {
        IdleFrames = idleFrames;
        var perDirection = idleFrames + MoveFrames;
        FaceRight = Frames(file, index, perDirection);
        FaceDown = Frames(file, index + perDirection, perDirection);
        FaceUp = Frames(file, index + 2 * perDirection, perDirection);
    }

    private static AtlasData[] Frames(string file, int start, int count)
    {
        var frames = new AtlasData[count];
        for (var i = 0; i < count; i++)
            frames[i] = Main.Atlas.GetAtlasData(file, start + i);
        return frames;
    }
}
