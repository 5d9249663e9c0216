/*
 * Gives each pop-up screen virtual properties that subclasses override to declare input blocking,
 * fullscreen cover, dismissal on an outside click, and a blurred, tinted backdrop. By default an
 * overlay blocks input, is not fullscreen, ignores outside clicks and has no blur; the backdrop
 * colour and alpha apply only when BlurBackdrop is turned on. The class only declares these
 * values, and OverlayManager is the one that acts on them. Closing goes through OverlayManager as
 * well.
 */
using Alloy.UiLib.Core;
using RenlaLio.Display;

namespace RenlaLio.Ui.Components.Panels;

/// <summary>
/// Base class for overlays managed by <see cref="RenlaLio.Display.OverlayManager"/>.
/// An overlay is a regular <see cref="Sprite"/> that additionally participates
/// in input blocking (when <see cref="InputBlocker"/> is true).
/// Override these properties in subclasses to configure overlay behavior.
/// </summary>
public class Overlay : Sprite
{
    /// <summary>
    /// When true, this overlay participates in the popup input blocker.
    /// While any overlay with this flag is in the UI tree, world input
    /// (clicks, scroll) is suppressed.
    /// </summary>
    public virtual bool InputBlocker => true;

    /// <summary>
    /// When true, the overlay covers the entire screen.
    /// </summary>
    public virtual bool FullscreenOverlay => false;
    
    /// <summary>
    /// When true and <see cref="InputBlocker"/> is true, clicks outside the panel
    /// bounds dismiss the overlay via <see cref="CloseOverlay"/>.
    /// </summary>
    public virtual bool DismissOnOutsideClick => false;

    /// <summary>
    /// When true (and <see cref="InputBlocker"/> is true), the foreground panel
    /// renders the previous frame's scene softly blurred with only this
    /// overlay's own UI on top, instead of stacking this UI over the world.
    /// </summary>
    public virtual bool BlurBackdrop => false;

    /// <summary>
    /// Backdrop tint color (RGB) drawn over the captured scene when
    /// <see cref="BlurBackdrop"/> is true. Defaults to a dark grey.
    /// Override to give a specific overlay its own color.
    /// </summary>
    public virtual uint BackdropColor => 0x2B2B2B;

    /// <summary>
    /// Backdrop tint strength (&#x2248;0-1) over the captured scene when
    /// <see cref="BlurBackdrop"/> is true. See the note on
    /// <see cref="BackdropColor"/>.
    /// </summary>
    public virtual float BackdropAlpha => 0.8f;

    /// <summary>
    /// Closes this overlay. By default clears all overlays from the manager;
    /// overlays that should dismiss independently override this.
    /// </summary>
    public virtual void CloseOverlay()
    {
        // Because the default clears the manager, closing any one overlay also removes every other
        // open overlay unless a subclass overrides this.
        OverlayManager.Clear();
    }
}
