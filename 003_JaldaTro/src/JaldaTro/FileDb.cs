/*
 * Stores each object of type T as its own JSON file in one folder, named from a lowercased prefix
 * and the lowercased id with a ".dat" extension, and uses a sibling ".lock" file as a lock that
 * other processes can see. Lock opens that lock file with no sharing and keeps the stream in
 * fileLocks, so no other process can open it until Unlock closes the stream and deletes the file.
 * Write and Delete go ahead only when this instance holds the lock or nobody does, and Read with
 * writelock takes the lock first. Dispose, and the finalizer through it, release every held lock.
 * Errors are swallowed and reported as null, false or an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldaTro
{
  //Talvavan Intelligent Kit Database
  internal class FileDb<T> : IQIKDatabase<T> where T : class
  {
    /// <summary>
    /// Returns null when dbPath is null or when the constructor throws, for example because the
    /// folder cannot be created.
    /// </summary>
    public static FileDb<T> OpenDB(string dbPath, string prefix = null) // prefix is used for multiple different object types stored in the same folder
    {
      try
      {
        if (dbPath != null)
          return new FileDb<T>(dbPath, prefix);
      }
      catch
      {
        // Do nothing, return null
      }

      return null;
    }

    private string _dbPath;
    private string _prefix;
    private Type _objType;
    private Dictionary<string, System.IO.FileStream> fileLocks = new Dictionary<string, System.IO.FileStream>();

    private const string extension = "dat";
    private const string lockextension = "lock";
    private const char divider = '_';

    private bool isDisposed;

    public FileDb(string dbPath, string prefix = null) // prefix provided for multi-usage of folder 
    {
      _dbPath = dbPath;
      // The prefix defaults to the type name. For a type named Installation and id "ABC", the file
      // is "installation_abc.dat". An empty prefix gets no divider, so files are named by id
      // alone.
      _prefix = (prefix == null ? typeof(T).Name.ToString() : prefix).ToLower();
      if (!string.IsNullOrEmpty(_prefix))
        _prefix += divider;
      _objType = typeof(T);
      System.IO.Directory.CreateDirectory(dbPath);
    }

    ~FileDb()
    {
      Dispose();
    }

    public void Dispose()
    {
      if (isDisposed)
        return;

      lock (fileLocks)
      {
        if (fileLocks.Count > 0)
          UnlockAll();
      }

      // The flag is set only after the locks are released, because UnlockAll throws
      // ObjectDisposedException once it is true.
      isDisposed = true;
    }

    public string[] GetIDs()
    {
      if (isDisposed)
        throw new ObjectDisposedException("FileDb." + _prefix);

      List<string> ids = new List<string>();
      try
      {
        foreach (string filePath in System.IO.Directory.GetFiles(_dbPath, _prefix + "*." + extension, System.IO.SearchOption.TopDirectoryOnly))
        {
          // The trailing space protects a trailing divider from the Trim below. With an empty
          // prefix, "_x_.dat" becomes "_x_ ", then "x_ ", then "x_": leading dividers are lost,
          // but trailing ones are kept.
          string id = System.IO.Path.GetFileNameWithoutExtension(filePath).ToString() + " ";
          id = id.Substring(_prefix.Length);
          id = id.Trim(new char[] { divider }).Trim();
          ids.Add(id);
        }
      }
      catch
      {
        // Do Nothing, return empty array
      }
      return ids.ToArray();
    }

    private string GetItemPath(string id)
    {
      return System.IO.Path.Combine(_dbPath, _prefix + id.ToLower() + "." + extension);
    }

    private string GetLockFilePath(string id)
    {
      return System.IO.Path.Combine(_dbPath, _prefix + id.ToLower() + "." + lockextension);
    }

    public bool Exists(string id)
    {
      return System.IO.File.Exists(GetItemPath(id));
    }

    public T Read(string id, bool writelock = false)
    {
      if (isDisposed)
        throw new ObjectDisposedException("FileDb." + _prefix);

      try
      {
        // If another holder has the lock, the method returns null without reading the file.
        if (writelock && !Lock(id))
          return null;
        string filepath = GetItemPath(id);
        if (!System.IO.File.Exists(filepath))
          return null;

        // This date pattern must match the one Write serializes with, or stored dates will not
        // round-trip.
        T item = Json.Deserialize<T>(System.IO.File.ReadAllText(filepath), "yyyy-MM-dd HH:mm:ss.f");
        if (item != null)
          return item;
      }
      catch { }

      // A record that cannot be read or deserialized keeps no lock.
      if (writelock)
        Unlock(id);
      return null;
    }

    public T[] ReadAll()
    {
      return Read(t => { return true; });
    }

    public T[] Read(Predicate<T> condition)
    {
      if (isDisposed)
        throw new ObjectDisposedException("FileDb." + _prefix);

      try
      {
        List<T> objects = new List<T>();
        // Each record is read without a lock, and unreadable records are skipped. An exception,
        // such as one thrown by the condition, makes the whole call return null.
        foreach (string id in GetIDs())
        {
          T curObj = Read(id);
          if (curObj != null && condition(curObj))
            objects.Add(curObj);
        }
        return objects.ToArray();
      }
      catch { }
      return null;
    }

    public bool Write(string id, T obj, bool unlock = false)
    {
      if (isDisposed)
        throw new ObjectDisposedException("FileDb." + _prefix);

      try
      {
        string filepath = GetItemPath(id);
        // isLocked also deletes a lock file that has been left behind, so a stale lock does not
        // block the write. Passing unlock as true ends a read-with-lock and write cycle.
        if (ownLock(id) || !isLocked(id))
        {
          System.IO.File.WriteAllText(filepath, Json.Serialize<T>(obj, "yyyy-MM-dd HH:mm:ss.f"));
          if (unlock)
            Unlock(id);
          return true;
        }
      }
      catch { }

      return false;
    }

    public bool Delete(string id)
    {
      if (isDisposed)
        throw new ObjectDisposedException("FileDb." + _prefix);

      try
      {
        string filepath = GetItemPath(id);
        if (ownLock(id) || !isLocked(id))
        {
          try
          {
            System.IO.File.Delete(filepath);
          }
          catch { }
          Unlock(id);
        }
        // The result reports only whether the file is gone. A missing id returns true even when
        // another holder owns its lock.
        return !System.IO.File.Exists(filepath);
      }
      catch { }

      return false;
    }

    private bool ownLock(string id)
    {
      lock (fileLocks)
      {
        return fileLocks.ContainsKey(id.ToLower());
      }
    }

    public bool isLocked(string id)
    {
      if (isDisposed)
        throw new ObjectDisposedException("FileDb." + _prefix);

      if (ownLock(id))
        return true; // we already own the lock

      try
      {
        string lockfilepath = GetLockFilePath(id);

        if (!System.IO.File.Exists(lockfilepath))
          return false;

        // check to see if we can open the lock file, if we can, the lock is not hard assigned.

        // The way windows file locking works, we cannot use a file that is locked by another process. We cannot even read it as 
        // it is inaccessible to even the process that created the lock.
        new System.IO.FileStream(lockfilepath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None).Close();
        System.IO.File.Delete(lockfilepath);

        return false; // we created the stream and closed it successfully, so the lock file is available

      }
      catch { }
      // Any failure, including the sharing error raised while another process holds the lock file,
      // counts as locked.
      return true;
    }

    public bool Lock(string id)
    {
      if (isDisposed)
        throw new ObjectDisposedException("FileDb." + _prefix);

      if (ownLock(id))
        return true; // we already own the lock

      try
      {
        // A lock can only be taken on an existing record. Keys are lowercased, so "ABC" and "abc"
        // share one lock.
        if (!System.IO.File.Exists(GetItemPath(id)))
          return false;

        // FileShare.None makes other processes' opens of this file fail, which isLocked reads as
        // the lock being held.
        System.IO.FileStream filestrm = new System.IO.FileStream(GetLockFilePath(id), System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
        lock (fileLocks)
        {
          fileLocks[id.ToLower()] = filestrm;
        }
        return true;
      }
      catch { }

      return false;
    }

    public bool Unlock(string id)
    {
      if (isDisposed)
        throw new ObjectDisposedException("FileDb." + _prefix);

      try
      {
        string lockfilepath = GetLockFilePath(id);
        lock (fileLocks)
        {
          System.IO.FileStream filestrm;
          if (fileLocks.TryGetValue(id.ToLower(), out filestrm))
          {
            // The stream is closed before the lock file is deleted, because on Windows the open
            // no-share handle stops the deletion.
            filestrm.Close();
            fileLocks.Remove(id.ToLower());
          }
        }
        try
        {
          if (System.IO.File.Exists(lockfilepath))
            System.IO.File.Delete(lockfilepath);
        }
        catch { }

        return !System.IO.File.Exists(lockfilepath);
      }
      catch { }

      return false;
    }

    public bool UnlockAll()
    {
      if (isDisposed)
        throw new ObjectDisposedException("FileDb." + _prefix);

      List<string> ids;
      lock (fileLocks)
      {
        // The keys are copied first because Unlock removes entries from fileLocks during the loop.
        ids = fileLocks.Keys.Select(k => k).ToList();
      }

      foreach (string id in ids)
        Unlock(id);

      return fileLocks.Count == 0;
    }
  }

}
