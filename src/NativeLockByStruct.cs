using System;
using System.Collections.Generic;

namespace QuaraNo.Common.Locking;

/// <summary>
/// Basic Native lock by struct
/// </summary>
/// <typeparam name="TK"></typeparam>
public abstract class NativeLockByStruct<TK>
    where TK : struct
{
    /// <summary>
    /// 
    /// </summary>
    /// <param name="lockValue"></param>
    /// <returns>returns whether or not the lock has been successfully acquired</returns>
    public virtual bool GetLock(TK lockValue)
    {
        // The set itself is the monitor, so check and add happen as one step and two callers
        // cannot both take the same key.
        lock (_locked)
        {
            if (_locked.Contains(lockValue))
                return false;
            _locked.Add(lockValue);
            return true;
        }
    }

    public virtual void Release(TK lockValue)
    {
        lock (_locked)
            _locked.Remove(lockValue);
    }

    private HashSet<TK> _locked = [];
}
