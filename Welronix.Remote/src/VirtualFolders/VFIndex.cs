using Welronix.Checksum;
using Welronix.Common.File;
using Welronix.Log;
using Welronix.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Welronix.Remote.VirtualFolders
{
  public class VFIndex
  {
    private Logger    log;
    public uint       Id              { get; private set; }
    public String     ServerPath      { get; private set; }
    public String     LocalPath       { get; private set; }
    public Boolean    Enabled         { get; set; }
    private Dictionary<String, VFIndexEntry> index = new Dictionary<String, VFIndexEntry>();

    public VFIndex( Logger log, String serverpath, String localpath )
    {
      this.log                  = log;
      this.ServerPath           = serverpath;
      this.LocalPath            = localpath;
      // The Id is the UTF-8 CRC32 of both paths joined by '#', so the same server and local pair
      // always yields the same Id.
      this.Id                   = Crc32.GetStringCRC32( serverpath + "#" + localpath, Encoding.UTF8);
      this.Enabled              = true;
    } // VFIndex

    public override string ToString()
    {
      return String.Format("{0} <-> {1}", ServerPath, LocalPath);
    } // ToString

    public Boolean Index()
    {
      return Index( LocalPath );
    } // Index

    public Boolean Index(String  path)
    {
      Boolean         result      = false;
      
      // Clear takes its own lock before this one is taken, so entries are removed and re-added
      // under separate locks and another thread may briefly see the subtree empty.
      Clear(path);
      lock (index)
      {
        //
        // Create root directory if it doesnt exist yet
        //

        if (!Directory.Exists(path)) // Create local directory if it does not exist
        {
          Directory.CreateDirectory(path);
        } // if
        else
        {
          String[] files = Directory.GetFiles( path, "*", SearchOption.AllDirectories );

          if (files != null && files.Length > 0)
          {
            foreach (String file in files)
            {
              try
              {
                log.Debug("VFIndex.Index", "Indexing, file=" + file);
                FileInfo fileInfo = new FileInfo( file );
                FileAttributes  attributes      = System.IO.File.GetAttributes( file );

                // Temporary and hidden files are left out of the index altogether.
                if ( ( attributes & FileAttributes.Temporary ) == FileAttributes.Temporary ||
                     ( attributes & FileAttributes.Hidden    ) == FileAttributes.Hidden    )
                    continue;

                // The read is given three seconds, so a file held open by another process ends up
                // in the catch block below.
                uint  crc = Crc32.GetBytesCRC32( SafeFileStreamHelper.ReadFile( file, TimeSpan.FromSeconds( 3 ) ) );
                // Keys are the lower-cased full path, making lookups case-insensitive; a second
                // entry with the same key makes Add throw.
                index.Add( file.ToLower(), new VFIndexEntry( file, null, fileInfo.CreationTime.ToFileTime(), fileInfo.Length, crc, VFIndexEntryState.Unknown, null, NodeAttribute.None ) );
              } // try
              catch (Exception e)
              {
                log.Warning("VFIndex.Index", "Exception while processing, file=" + file + " Exception=" + e.Message);
                // A file that cannot be read is still indexed, in Error state with zero time, size
                // and checksum, so it stays visible to the sync logic instead of being dropped.
                index.Add( file.ToLower(), new VFIndexEntry( file, null, 0, 0, 0, VFIndexEntryState.Error, null, NodeAttribute.None ) );
              }
            } // foreach
          } // if
        } // else
      }

      // The result is never set to true, so this always returns false.
      return result;
    } // Index

    public void Clear(String path)
    {
      lock (index)
      {
        // Only a sub path triggers a prefix removal; an empty path or the root itself (compared
        // ignoring case) empties the whole index.
        if (StringUtil.HasContent(path) && !path.Equals(LocalPath, StringComparison.CurrentCultureIgnoreCase) )
        {
          // Keys are collected first because removing from a Dictionary while enumerating its keys
          // throws.
          List<String>  entriesToRemove   = new List<String>();
          String        folderPrefix      = path.EndsWith( Path.DirectorySeparatorChar.ToString() ) || path.EndsWith( Path.AltDirectorySeparatorChar.ToString() )
                                              ? path : path + Path.DirectorySeparatorChar;
          foreach ( String localPath in index.Keys )
          {
            // Keys are lower-cased but the comparison still ignores case, so a path in any casing
            // matches. The prefix ends in a separator, so siblings such as "c:\data\ab\x.txt"
            // are kept when "c:\data\a" is cleared.
            if ( localPath.StartsWith( folderPrefix, StringComparison.CurrentCultureIgnoreCase ) ||
                 localPath.Equals( path, StringComparison.CurrentCultureIgnoreCase ) )
            {
              entriesToRemove.Add( localPath );
              continue;
            } // if
          } // foreach

          foreach ( String localPath in entriesToRemove )
          {
            index.Remove( localPath );
          } // foreach
        } // if
        else
        {
          index.Clear();
        } // else
      }
    } // Clear

    /// <summary>
    /// Update settings of entry or create entry if local path doesnt exist yet
    /// </summary>
    public void Set( VFIndexEntry entry )
    {
      lock ( index )
      {
        VFIndexEntry   currentEntry;
        // An existing entry is updated in place, so clones returned earlier keep their old values
        // while direct references see the change.
        if ( index.TryGetValue( entry.LocalPath.ToLower(), out currentEntry ) )
        {
          currentEntry.Update( entry );
        } // if
        else
        {
          index.Add( entry.LocalPath.ToLower(), entry );
        } // else
      } // lock
    } // Set

    /// <summary>
    /// Delete entry from index
    /// </summary>
    public void Delete(String localpath)
    {
      lock (index)
      {
        String  path    = localpath.ToLower();

        if (index.ContainsKey(path))
        {
          index.Remove(path);
        } // if
      } // lock
    } // Delete

    public VFIndexEntry Find( String fulllocalpath, Boolean clone = false )
    {
      VFIndexEntry    result  = null;

      lock ( index )
      {
        index.TryGetValue( fulllocalpath.ToLower(), out result );
      } // lock

      // Without clone the caller gets the live entry, which may change under it after the lock is
      // released.
      return result != null && clone ? result.Clone() as VFIndexEntry : result;
    } // Find

    /// <summary>
    /// Get Entries from path. Returns clones of the entries found
    /// </summary>
    public List<VFIndexEntry> GetEntries( String localpath, Boolean clone )
    {
      List<VFIndexEntry>  result  = new List<VFIndexEntry>();

      lock ( index )
      {
        foreach ( VFIndexEntry entry in index.Values)
        {
          // A null path returns every entry.
          if ( localpath == null || entry.LocalPath.StartsWith( localpath, StringComparison.CurrentCultureIgnoreCase ) )
              result.Add( clone ? entry.Clone() as VFIndexEntry : entry);
        } // foreach
      } // lock

      return result;
    } // GetEntries

    /// <summary>
    /// Get Entries from path and check on state. Returns clones of the entries found
    /// </summary>
    public List<VFIndexEntry> GetEntries( VFIndexEntryState states, Boolean clone )
    {
      return GetEntries( states, null, clone );
    } // GetEntries

    /// <summary>
    /// Get Entries from path and check on state. Returns clones of the entries found
    /// </summary>
    public List<VFIndexEntry> GetEntries( VFIndexEntryState states, String localpath, Boolean clone = false )
    {
      List<VFIndexEntry>  result  = new List<VFIndexEntry>();

      lock ( index )
      {
        foreach (VFIndexEntry entry in index.Values)
        {
          // States are treated as flags; an entry matches when any of its bits is among the
          // requested states.
          if ( ( states & entry.State ) > 0)
          {
            if ( localpath == null || entry.LocalPath.StartsWith( localpath, StringComparison.CurrentCultureIgnoreCase ) )
              result.Add( clone ? entry.Clone() as VFIndexEntry : entry);
          } // if
        } // foreach
      } // lock

      return result;
    } // GetEntries
  } // VFIndex
}
