/*
 * Background image fit modes: Cover fills the area and Contain fits inside it.
 */
using Alloy.Core;
using Alloy.GraphicsIO;
using OpenTK.Mathematics;

namespace RenlaLio.Ui.Components.Graphics;

internal enum BackgroundFit
{
    Cover,
    Contain
}
