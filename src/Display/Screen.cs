using Alloy.Common;
using RenlaLio.State;
using RenlaLio.Ui.Components;

namespace RenlaLio.Display;

/// <summary>
/// Base class for high-level display modes, handling updates and drawing.
/// </summary>
public abstract class Screen : UiElement
{
    /// <summary>
    /// Updates screen logic each frame.
    /// </summary>
    public virtual void Update(GameTime gameTime) { }

    /// <summary>
    /// Draws the screen contents.
    /// </summary>
    public virtual void Draw(GameTime gameTime) { }
}
