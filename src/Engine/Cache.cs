/*
 * Keeps a process-wide cache that maps a hash of script text to the location of its compiled
 * assembly, plus a list of hashes ordered from least to most recently used, which drives eviction
 * once CacheSize is exceeded. The first read of CacheFileLocation, or any assignment of a new
 * path, creates the cache folder, signals CacheFileLocationSetAtLeastOnce and loads the persisted
 * index from a binary file in that folder. SaveCache writes entries whose assembly still exists
 * back to that file in queue order, so recency survives a reload. Lookups discard entries whose
 * referenced assemblies changed, deleting their folders. The dictionary and the list are always
 * changed together under one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

using evrilix.CSharpScript.Utilities;

namespace evrilix.CSharpScript.Engine
{
  public static class Cache
  {
    /// <summary>
    /// Guards _hashQueue and _hashAssemblyAssociation as a pair; the List is not thread-safe, and
    /// the two collections must stay in step with each other.
    /// </summary>
    static readonly object _lock = new object();

    /// <summary>
    /// Hash of script text (with optional debug postfix) to its cached assembly; the same hash must
    /// also appear exactly once in _hashQueue.
    /// </summary>
    static ConcurrentDictionary<string, CacheItem> _hashAssemblyAssociation = new ConcurrentDictionary<string, CacheItem>();
    /// <summary>
    /// Index 0 is the least recently used hash and is evicted first; cache hits and new entries go
    /// to the end.
    /// </summary>
    static List<string> _hashQueue = new List<string>();

    /// <summary>
    /// Empty means not yet initialized; the getter then falls back to the default folder under the
    /// temp path.
    /// </summary>
    static string _cacheFileLocation = string.Empty;
    internal static bool SaveCacheToDisk { get; private set; }
    internal static ManualResetEvent CacheFileLocationSetAtLeastOnce { get; private set; }
    public static string CacheFileLocation
    {
      get
      {
        // Lazy initialization: this branch also resets CacheSize to 0, so AddToCache discards new
        // assemblies until CacheSize is set again. SaveCacheToDisk stays false on this path.
        if (_cacheFileLocation == string.Empty)
        {
          _cacheFileLocation = Path.Combine(Path.GetTempPath(), Constants.CACHE.DEFAULTCACHENAME);

          PrepareCachePath(_cacheFileLocation);
          CacheFileLocationSetAtLeastOnce.Set();


          CacheSize = 0;
          // Runs after _cacheFileLocation is assigned, so LoadCache reading CacheFileLocation does
          // not re-enter this branch.
          LoadCache();
        }
        return _cacheFileLocation;
      }
      set
      {
        // Normalizing first makes relative and absolute spellings of the same folder compare
        // equal, so only a real change triggers a reload.
        var newPath = Path.GetFullPath(value);
        if (_cacheFileLocation != newPath)
        {
          _cacheFileLocation = newPath;
          PrepareCachePath(newPath);
          CacheFileLocationSetAtLeastOnce.Set();

          SaveCacheToDisk = true;
          // LoadCache replaces the in-memory entries only when the new folder holds an index file;
          // otherwise the current entries are kept.
          LoadCache();
        }
      }
    }

    /// <summary>
    /// 0 disables adding (new assemblies are deleted), -1 means unlimited, and a positive value is
    /// the maximum number of entries kept by eviction in AddToCache.
    /// </summary>
    public static int CacheSize { get; set; } = Constants.CACHE.DEFAULTCACHEDITEMS;

    /// <summary>
    /// The event must exist before either accessor of CacheFileLocation calls Set on it.
    /// </summary>
    static Cache()
    {
      CacheFileLocationSetAtLeastOnce = new ManualResetEvent(false);
    }

    /// <summary>
    /// Returns true only when the index file was written. With an empty queue nothing is written
    /// and any existing file is left as it was. Entries are snapshotted under the lock and written
    /// outside it; FileMode.Create truncates the previous file.
    /// </summary>
    internal static bool SaveCache()
    {
      bool bIsSuccess = false;
      string fullpath = Path.Combine(CacheFileLocation, Constants.CSHARPSCRIPTENGINE.CACHEFILENAME);
      if (fullpath.Length > 0)
      {
        if (_hashQueue.Count > 0)
        {
          Logger.WriteLine(string.Format("Saving cache to disk in file: {0}", fullpath));

          List<Tuple<string, CacheItem>> cacheEntries = new List<Tuple<string, CacheItem>>();

          lock (_lock)
          {
            foreach(var hash in _hashQueue)
            {
              CacheItem cacheItem = null;
              // Entries whose assembly file is gone are left out of the file but stay in memory.
              if (_hashAssemblyAssociation.TryGetValue(hash, out cacheItem) && File.Exists(cacheItem.AssemblyPath))
              {
                Tuple<string, CacheItem> addItem = new Tuple<string, CacheItem>(hash, cacheItem);
                cacheEntries.Add(addItem);
              }
            }
          }

          try
          {
            using (FileStream stream = new FileStream(fullpath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
              WriteCacheEntries(stream, cacheEntries);
            }
            bIsSuccess = true;
            Logger.WriteLine("Cache saved to disk");
          }
          catch (Exception ex)
          {
            Logger.WriteLine(string.Format("Exception while saving cache to disk:{0}{1}", Environment.NewLine, ex.ToString()));
          }
        }
      }
      return bIsSuccess;
    }
    /// <summary>
    /// Returns the cached item for the script, or null on a miss or when the entry is found to be
    /// stale. A valid hit is moved to the end of the queue; a stale one is removed from both
    /// collections and its folder is deleted.
    /// </summary>
    internal static CacheItem GetCachedAssemblyLocation(string scriptText, bool bDebugInformationIncluded)
    {
      Logger.WriteLine("Looking for cached assembly");
      CacheItem returnAssemblyLocation = null;
      using (MD5 md5Hasher = MD5.Create())
      {
        // The debug postfix keeps debug and release builds of the same script under different
        // keys; this text, its UTF-16 encoding and the Base64 form must match AddToCache exactly
        // or lookups never hit.
        string toCacheText = string.Format("{0}{1}", scriptText, bDebugInformationIncluded ? Constants.CACHE.DEBUGSCRIPTPOSTFIX : "");
        byte[] toCacheByte = Encoding.Unicode.GetBytes(toCacheText);
        string hash = Convert.ToBase64String(md5Hasher.ComputeHash(toCacheByte));

        lock (_lock)
        {
          if (_hashAssemblyAssociation.ContainsKey(hash))
          {
            string directory = null;

            Logger.WriteLine(string.Format("Cache found for hash: {0}", hash));
            if (!_hashAssemblyAssociation.TryGetValue(hash, out returnAssemblyLocation) || !File.Exists(returnAssemblyLocation.AssemblyPath))
            {
              returnAssemblyLocation = null;
            }
            if (returnAssemblyLocation != null)
            {
              directory = Path.GetDirectoryName(returnAssemblyLocation.AssemblyPath);

              // Timestamps are compared for exact equality with the UTC time stored when the entry
              // was made.
              foreach (var referencedAssembly in returnAssemblyLocation.ReferencedAssemblies)
              {
                // Check last modification date of all assemblies
                if (!returnAssemblyLocation.CopyReferencesToCache)
                {
                  if (!File.Exists(referencedAssembly.OriginalFileLocation) ||
                  File.GetLastWriteTimeUtc(referencedAssembly.OriginalFileLocation) != referencedAssembly.LastModificationUtc)
                  {
                    Logger.WriteLine("Discarding the cached assembly because a referenced assembly (with referenceCaching=false) does not exist anymore or has a different timestamp: " + referencedAssembly.OriginalFileLocation);
                    returnAssemblyLocation = null;
                    break;
                  }
                }

                if (File.Exists(referencedAssembly.OriginalFileLocation) &&
                  File.GetLastWriteTimeUtc(referencedAssembly.OriginalFileLocation) != referencedAssembly.LastModificationUtc)
                {
                  Logger.WriteLine("Discarding the cached assembly because a referenced assembly has changed: " + referencedAssembly.OriginalFileLocation);
                  returnAssemblyLocation = null;
                  break;
                }
              }
            }
            // Also reached when the assembly file itself is missing; directory is then still null,
            // so no folder is deleted.
            if (returnAssemblyLocation == null)
            {
              Logger.WriteLine("Cached file does not exist anymore");
              _hashQueue.RemoveAt(_hashQueue.FindIndex(x => x.SequenceEqual(hash)));
              _hashAssemblyAssociation.TryRemove(hash, out _);
              if (directory != null)
              {
                try
                {
                  Directory.Delete(directory, true);
                }
                catch (Exception ex)
                {
                  Logger.WriteLine($"Could not cleanup directory of invalid cached script ({directory}): {ex.Message}");
                }
              }
            }
            else
            {
              // Moving the hash to the end marks it most recently used; with a single entry the
              // order cannot change.
              if (_hashQueue.Count > 1)
              {
                _hashQueue.RemoveAt(_hashQueue.FindIndex(x => x.SequenceEqual(hash)));
                _hashQueue.Add(hash);
              }
            }
            Logger.WriteLine(String.Format("Assembly location: {0}", returnAssemblyLocation != null ? returnAssemblyLocation.AssemblyPath : ""));
          }
        }
      }
      return returnAssemblyLocation;
    }
    /// <summary>
    /// Returns true only when a new hash was stored. If the hash is already present, or CacheSize
    /// is 0, the folder holding the new assembly is deleted instead.
    /// </summary>
    internal static bool AddToCache(string scriptText, CacheItem cacheItem, bool bDebugInformationIncluded)
    {
      bool bCacheUpdated = false;
      if (cacheItem != null)
      {
        if (CacheSize != 0)
        {
          using (MD5 md5Hasher = MD5.Create())
          {
            string toCacheText = string.Format("{0}{1}", scriptText, bDebugInformationIncluded ? Constants.CACHE.DEBUGSCRIPTPOSTFIX : "");
            byte[] toCacheByte = Encoding.Unicode.GetBytes(toCacheText);
            string hash = Convert.ToBase64String(md5Hasher.ComputeHash(toCacheByte));

            lock (_lock)
            {
              Logger.WriteLine(string.Format("Trying to add assembly '{0}' to cache", cacheItem.AssemblyPath));
              // Appended before TryAdd; on failure the else branch removes it again as the last
              // element, which is safe because the lock is still held.
              _hashQueue.Add(hash);
              if (_hashAssemblyAssociation.TryAdd(hash, cacheItem))
              {
                Logger.WriteLine("Assembly successfully added");
                bCacheUpdated = true;

                if (CacheSize != -1)
                {
                  // Evicts from the front until at most CacheSize hashes remain, e.g. CacheSize 3
                  // and 5 queued hashes gives two passes, each removing index 0 and deleting that
                  // assembly's folder.
                  for (int i = _hashQueue.Count - CacheSize; i > 0; i--)
                  {
                    string queuedAssembly = _hashQueue.ElementAt(0);
                    CacheItem queuedCacheItem = null;
                    if (_hashAssemblyAssociation.TryGetValue(queuedAssembly, out queuedCacheItem) && queuedCacheItem != null)
                    {
                      _hashQueue.RemoveAt(0);
                      DeleteCachePath(Path.GetDirectoryName(queuedCacheItem.AssemblyPath));
                      _hashAssemblyAssociation.TryRemove(queuedAssembly, out _);
                      Logger.WriteLine(string.Format("Deleted old assembly '{0}'", queuedCacheItem.AssemblyPath));
                    }
                  }
                }
              }
              else
              {
                Logger.WriteLine(string.Format("Could not add assembly '{0}' to cache", cacheItem.AssemblyPath));
                DeleteCachePath(Path.GetDirectoryName(cacheItem.AssemblyPath));

                _hashQueue.RemoveAt(_hashQueue.Count - 1);
                if (_hashAssemblyAssociation.TryGetValue(hash, out cacheItem) && !File.Exists(cacheItem.AssemblyPath))
                {
                  cacheItem = null;
                }
              }
            }
          }
        }
        else
        {
          Logger.WriteLine(String.Format("Cache size is set to 0, assembly '{0}' will not be added to cache", cacheItem.AssemblyPath));
          DeleteCachePath(Path.GetDirectoryName(cacheItem.AssemblyPath));
        }
      }

      return bCacheUpdated;
    }

    /// <summary>
    /// Deletes recursively and swallows every exception, only logging it, so callers never see a
    /// failed cleanup.
    /// </summary>
    internal static void DeleteCachePath(string folder)
    {
      try
      {
        Directory.Delete(folder, true);
        Logger.WriteLine(String.Format("Temp directory '{0}' deleted", folder));
      }
      catch
      {
        Logger.WriteLine(String.Format("Temp directory '{0}' could not be deleted", folder));
      }
    }
    /// <summary>
    /// Creates (or reuses) the folder TEMPFOLDERPREFIX plus folderPostfix under the cache location
    /// and returns its full path; the postfix comes from the caller.
    /// </summary>
    internal static string PrepareCacheItemPath(string folderPostfix)
    {
        Logger.WriteLine("Generating directory name");
        string folderPrefix = Constants.CSHARPSCRIPTENGINE.TEMPFOLDERPREFIX;

        string folderName = folderPrefix + folderPostfix;
        Logger.WriteLine(String.Format("Random directory name generated: {0}", folderName));

        string folderToCreate = Path.Combine(CacheFileLocation, folderName);
        Logger.WriteLine("Creating temp folder");
        Directory.CreateDirectory(folderToCreate);
        return folderToCreate;
    }

    /// <summary>
    /// Removes the whole cache folder, including the index file, before clearing memory;
    /// PrepareCacheItemPath recreates missing parent folders later through CreateDirectory.
    /// </summary>
    internal static void ClearCache()
    {
        DeleteCachePath(CacheFileLocation);
        lock (_lock)
        {
          _hashQueue.Clear();
          _hashAssemblyAssociation.Clear();
        }
    }
    /// <summary>
    /// Clears memory only when an index file exists. If reading fails, the exception is logged and
    /// memory stays empty, because the list is replaced only after ReadCacheEntries completes.
    /// </summary>
    static void LoadCache()
    {
      string fullpath = Path.Combine(CacheFileLocation, Constants.CSHARPSCRIPTENGINE.CACHEFILENAME);

      if (File.Exists(fullpath))
      {
        Logger.WriteLine(string.Format("Loading cache from disk (file: {0})", fullpath));

        lock (_lock)
        {
          _hashQueue.Clear();
          _hashAssemblyAssociation.Clear();
        }

        List<Tuple<string, CacheItem>> cacheEntries = new List<Tuple<string, CacheItem>>();
        try
        {
          using (FileStream stream = new FileStream(fullpath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
          {
            if (stream.Length > 0)
            {
              cacheEntries = ReadCacheEntries(stream);
            }
          }
        }
        catch (Exception ex)
        {
          Logger.WriteLine(string.Format("Exception while loading cache from disk:{0}{1}", Environment.NewLine, ex.ToString()));
        }
        if (cacheEntries != null)
        {
          lock (_lock)
          {
            // Duplicate hashes in the file keep their first occurrence, so each hash enters the
            // queue only once and file order becomes queue order.
            foreach (var x in cacheEntries)
            {
              if (_hashAssemblyAssociation.TryAdd(x.Item1, x.Item2))
              {
                _hashQueue.Add(x.Item1);
              }
            }
          }
          Logger.WriteLine("Cache loaded from disk");
        }
      }
    }
    /// <summary>
    /// Layout: Int32 entry count, then per entry the hash, assembly path, Int32 error line offset,
    /// Boolean copy flag, and an Int32 reference count (-1 for a null list) followed by each
    /// reference's path and Int64 timestamp. ReadCacheEntries must read fields in exactly this
    /// order.
    /// </summary>
    static void WriteCacheEntries(Stream stream, List<Tuple<string, CacheItem>> entries)
    {
      // leaveOpen is true so the caller's using block owns and disposes the stream.
      using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
      {
        writer.Write(entries.Count);
        foreach (var entry in entries)
        {
          CacheItem item = entry.Item2;
          writer.Write(entry.Item1);
          writer.Write(item.AssemblyPath ?? string.Empty);
          writer.Write(item.ErrorLineOffset);
          writer.Write(item.CopyReferencesToCache);
          List<ReferencedAssembly> references = item.ReferencedAssemblies;
          writer.Write(references != null ? references.Count : -1);
          if (references != null)
          {
            foreach (var reference in references)
            {
              writer.Write(reference.OriginalFileLocation ?? string.Empty);
              // ToBinary keeps the DateTimeKind, so the value read back compares equal to
              // GetLastWriteTimeUtc when the file is unchanged.
              writer.Write(reference.LastModificationUtc.ToBinary());
            }
          }
        }
      }
    }
    static List<Tuple<string, CacheItem>> ReadCacheEntries(Stream stream)
    {
      List<Tuple<string, CacheItem>> entries = new List<Tuple<string, CacheItem>>();
      using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
      {
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
          string hash = reader.ReadString();
          string assemblyPath = reader.ReadString();
          int errorLineOffset = reader.ReadInt32();
          bool copyReferencesToCache = reader.ReadBoolean();
          int referenceCount = reader.ReadInt32();
          List<ReferencedAssembly> references = null;
          // A negative count restores a null list, mirroring the -1 written for null references.
          if (referenceCount >= 0)
          {
            references = new List<ReferencedAssembly>();
            for (int j = 0; j < referenceCount; j++)
            {
              string originalFilePath = reader.ReadString();
              DateTime lastModificationUtc = DateTime.FromBinary(reader.ReadInt64());
              references.Add(new ReferencedAssembly(originalFilePath, lastModificationUtc));
            }
          }
          entries.Add(new Tuple<string, CacheItem>(hash, new CacheItem(assemblyPath, errorLineOffset, references, copyReferencesToCache)));
        }
      }
      return entries;
    }
    static void PrepareCachePath(string path)
    {
      if (!Directory.Exists(path))
      {
        Directory.CreateDirectory(path);
      }
    }

    /// <summary>
    /// One cached compilation: where the assembly lives, the line offset used to map compiler
    /// errors, and the references whose timestamps decide whether the entry is still valid.
    /// </summary>
    [Serializable]
    internal class CacheItem
    {
      internal string AssemblyPath { get; set; }
      /// <summary>
      /// May be null when read back from a file that stored -1 as its count.
      /// </summary>
      internal List<ReferencedAssembly> ReferencedAssemblies;

      internal int ErrorLineOffset { get; set; }

      public CacheItem(string assemblyPath, int errorLineOffset, List<ReferencedAssembly> referencedAssemblies, bool copyReferencesToCache)
      {
        AssemblyPath = assemblyPath;
        ErrorLineOffset = errorLineOffset;
        ReferencedAssemblies = referencedAssemblies;
        CopyReferencesToCache = copyReferencesToCache;
      }

      public bool CopyReferencesToCache { get; set; } = false;
    }

    /// <summary>
    /// A reference's original path and its last write time in UTC at the moment of caching; lookups
    /// compare the current file's timestamp against it.
    /// </summary>
    [Serializable]
    internal class ReferencedAssembly
    {
      public string OriginalFileLocation { get; set; }
      public DateTime LastModificationUtc { get; set; }

      public ReferencedAssembly(string originalFilePath, DateTime lastModificationUtc)
      {
        OriginalFileLocation = originalFilePath;
        LastModificationUtc = lastModificationUtc;
      }
    }
  }
}
