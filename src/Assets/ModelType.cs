/*
 * Which shared model a renderer draws with: none, a ground tile or an object quad.
 */
namespace RenlaLio.Assets;

public enum ModelType
{
    Null,
    PbTile,
    PbObject
}
