/*
 * Phases of an item use, with DEFAULT at 0 before start and end.
 */
namespace RenlaLio;

public enum UseType
{
    DEFAULT,
    START_USE,
    END_USE
}
