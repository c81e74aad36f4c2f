/*
 * Contract for a disposable store of T objects keyed by string id, with per-id locks: Read can
 * take a write lock, and Write can release it.
 */
using System;

namespace JaldaTro
{
    internal interface IQIKDatabase<T> : IDisposable
    {
        string[] GetIDs();
        bool Exists(string id);
        T Read(string id, bool writelock = false);
        T[] ReadAll();
        T[] Read(Predicate<T> condition);
        bool Write(string id, T obj, bool unlock=false);
        bool Delete(string id);
        bool isLocked(string id);
        bool Lock(string id);
        bool Unlock(string id);
        bool UnlockAll();
    }
}
