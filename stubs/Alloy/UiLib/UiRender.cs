// Stand-in for the engine's UI library (Alloy.UiLib, .Rendering, .Primitives and the namespaces src/ only imports),
// written for this project from the callers in src/. Nothing is rendered.
using Alloy.Engine.Common;
using Alloy.UiLib.Core;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using OpenTK.Mathematics;

namespace Alloy.UiLib
{
    /// <summary>
    /// Keeps process-wide font and scale settings: GetFont ignores both arguments and returns the
    /// current family's single font, and SetDefaultFont swaps the family (null keeps the old one)
    /// before notifying sprites on CurrentStage.
    /// </summary>
    public static class UiRender
    {
        private static BitmapFamily _family = new("Default");

        public static float InterfaceScale { get; private set; } = 1f;
        public static int LastRenderCount { get; set; }
        public static FontType? DefaultFontSize { get; private set; }

        public static BitmapFont GetFont(FontType type, FontFamilyType family = FontFamilyType.Primary) => _family.Get(type);

        // Sets the default font family; every staged sprite then gets Event.FontChanged.
        public static void SetDefaultFont(BitmapFamily family, FontType? size = null)
        {
            _family = family ?? _family;
            DefaultFontSize = size;
            var stage = CurrentStage;
            if (stage == null) return;
            foreach (var sprite in stage.DrawOrder())
                if (sprite.Stage != null) sprite.DispatchEvent(new Event(Event.FontChanged));
        }

        // Kept within the options slider's 75% to 125%.
        public static void SetInterfaceScale(float scale) => InterfaceScale = Math.Clamp(scale, 0.75f, 1.25f);

        internal static Stage CurrentStage { get; set; }
    }
}

namespace Alloy.UiLib.Rendering
{
    public struct VertexUi
    {
        public Vector2 Position;
        public Vector2 Uv;
        public Color Color;

        public VertexUi(Vector2 position) : this(position, Vector2.Zero) { }

        public VertexUi(Vector2 position, Vector2 uv)
        {
            Position = position;
            Uv = uv;
            Color = Color.White;
        }

        public VertexUi(Vector2 position, Color color)
        {
            Position = position;
            Uv = Vector2.Zero;
            Color = color;
        }
    }
}

namespace Alloy.UiLib.Primitives
{
    public class Texture { }
}

namespace Alloy.UiLib.Core.Attributes { internal static class NamespaceMarker { } }
namespace Alloy.UiLib.Assets { internal static class NamespaceMarker { } }
namespace Alloy.UiLib.Controls { internal static class NamespaceMarker { } }
namespace Alloy.UiLib.Events { internal static class NamespaceMarker { } }
namespace Alloy.UiLib.Graphics { internal static class NamespaceMarker { } }
namespace Alloy.UiLib.Input { internal static class NamespaceMarker { } }
namespace Alloy.UiLib.Pipelines { internal static class NamespaceMarker { } }
namespace Alloy.UiLib.Text { internal static class NamespaceMarker { } }
