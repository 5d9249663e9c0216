/*
 * Marks the objects GlobalData may store, one per type.
 */
namespace RenlaLio.Data;

public interface IGlobalData
{
}
