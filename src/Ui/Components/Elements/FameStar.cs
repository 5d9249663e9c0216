/*
 * Builds a fame badge as a sprite: an optional circle the full size of the badge, then a star
 * texture picked from the UI atlas by star count and centred over it, with the circle added first
 * so it sits underneath.
 */
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Rendering;


using RenlaLio.Utils;


namespace RenlaLio.Ui.Components.Elements
{
    public class FameStar : Sprite
    {
        public FameStar(int size, int numStars, bool showBackground = true)
        {
            // Leaves a 3 px ring of background around the star, or 1 px without it; for size 20
            // with background, starSize is 14 and starWidth is 16 after integer division.
            int starSize = showBackground ? size - 6 : size - 2;
            int starWidth = (starSize * 24) / 20; // just to match stupid yr files

            // Add ellipse first to be drawn behind star, as WPF does too
            if (showBackground)
            {
                Ellipse starBackgroundEllipse = new Ellipse(new()
                {
                    DiameterX = size,
                    DiameterY = size,
                });

                AddChild(starBackgroundEllipse);
            }

            // The centre anchor puts the star's middle at the badge's middle, raised by 1 px.
            ObjectRect starObject = new ObjectRect(new()
            {
                // note: these must be set on creation for anchor calculations to work
                X = size / 2,
                Y = (size / 2) - 1,

                Texture = TextureHelper.FromUiAtlas(FameUtils.StarsToTextureLookup(numStars), 0),
                Width = starWidth,
                Height = starSize,
                Anchor = UiAnchor.Center,
            });

            AddChild(starObject);
        }
    }

}
