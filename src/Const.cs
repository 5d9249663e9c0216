/*
 * Tile type codes shared across the client as compile-time ushort constants.
 */
using RenlaLio.AppEngine;
using RenlaLio.Game;
using RenlaLio.Game.Objects;
using RenlaLio.Screens.Components;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenlaLio;

public static class Const
{
    /// <summary>
    /// Both values are const, so each use site gets the number itself rather than a field read.
    /// </summary>
    public const ushort DefaultTile = 255;
    public const ushort CompositeTile = 253;
}
