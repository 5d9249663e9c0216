/*
 * Cuts a slice out of the nine-slice source: offsets and sizes are source pixels, mapped into the
 * source's region of the atlas.
 */
using Alloy.UiLib.Data;

namespace RenlaLio.Ui.Components.Elements;

public sealed partial class NineSliceImage
{
    TextureInfo SubTexture(int x, int y, int width, int height) =>
        new(new(_atlas.U + _atlas.W * x / _sourceSize, _atlas.V + _atlas.H * y / _sourceSize,
            _atlas.W * width / _sourceSize, _atlas.H * height / _sourceSize), _textureType);
}
