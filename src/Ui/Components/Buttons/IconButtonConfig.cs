/*
 * Settings for an icon button: where it goes, how big it is, how it looks, and what it does when
 * clicked.
 */
using System;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;

namespace RenlaLio.Ui.Components.Buttons;

public struct IconButtonConfig
{
    public TextureInfo Texture;
    public int X;
    public int Y;
    public int Width;
    public int Height;
    public float Alpha;
    public bool GameObjectShade;
    public UiAnchor Anchor;
    public Action? OnClick;

    /// <summary>
    /// Only `new IconButtonConfig()` or an initializer gets these values. `default` would leave
    /// Alpha at 0 and GameObjectShade false.
    /// </summary>
    public IconButtonConfig()
    {
        Texture = default;
        X = 0;
        Y = 0;
        Width = 0;
        Height = 0;
        Alpha = 1f;
        GameObjectShade = true;
        Anchor = UiAnchor.TopLeft;
        OnClick = null;
    }
}
