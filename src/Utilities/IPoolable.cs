using System;

namespace GARRETRA.EC.Utilities
{
    /// <summary>
    /// What Pool needs of an item it keeps.
    /// </summary>
    public interface IPoolable : IDisposable
    {
        ePriority Priority { get; set; }
        eState Status { get; set; }
        event EventHandler<EventArgs> Expired;
    }
}
