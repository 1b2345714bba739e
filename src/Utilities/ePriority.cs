namespace GARRETRA.EC.Utilities
{
    /// <summary>
    /// How urgently a pooled item is wanted; the pool keeps items of each priority apart.
    /// </summary>
    public enum ePriority
    {
        Low,
        Medium,
        High
    }

    /// <summary>
    /// Where a pooled item stands in its life: in use (Started, Reserved), idle in the pool (Saved),
    /// past its lifetime (Expired) or gone (Destroyed).
    /// </summary>
    public enum eState
    {
        Started,
        Saved,
        Reserved,
        Expired,
        Destroyed
    }
}
