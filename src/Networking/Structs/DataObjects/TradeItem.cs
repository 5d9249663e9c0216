/*
 * One slot of a trade inventory: the item type (0 when empty), whether it may be traded, and its
 * quality (code, failed attempts, lock mask, eight stat values) and enchantment id.
 */
namespace RenlaLio.Networking.Structs.DataObjects;

public struct TradeItem : IDataObject
{
    public int Item;
    public bool Tradeable;
    public string QualityCode;
    public int QualityFails;
    public int QualityLockMask;
    public int[] QualityStats;
    public string EnchantId;

    public void Reset()
    {
        Item = 0;
        Tradeable = false;
        QualityCode = null;
        QualityFails = 0;
        QualityLockMask = 0;
        QualityStats = null;
        EnchantId = null;
    }

    public void Read(ref SpanReader reader)
    {
        Item = reader.ReadInt32();
        Tradeable = reader.ReadBoolean();
        QualityCode = reader.ReadUTF();
        QualityFails = reader.ReadInt32();
        QualityLockMask = reader.ReadInt32();
        QualityStats = new int[8];
        for (int i = 0; i < QualityStats.Length; i++)
            QualityStats[i] = reader.ReadInt32();
        EnchantId = reader.ReadUTF();
    }

    public void Write(ref SpanWriter writer)
    {
        writer.Write(Item);
        writer.Write(Tradeable);
        writer.WriteUTF(QualityCode);
        writer.Write(QualityFails);
        writer.Write(QualityLockMask);
        for (int i = 0; i < 8; i++)
            writer.Write(QualityStats != null && i < QualityStats.Length ? QualityStats[i] : 0);
        writer.WriteUTF(EnchantId);
    }

    public override string ToString()
    {
        return $"Item: {Item}, Tradeable: {Tradeable}";
    }
}
