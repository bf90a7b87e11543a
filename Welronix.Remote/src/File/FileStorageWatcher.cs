/*
 * Filters file-storage events for one listener and forwards the ones that match to its callback. A
 * watcher holds an event mask, an optional domain, an optional path with a subfolder switch, and
 * optional name lists. Process runs each event through those filters in that order and calls the
 * callback only when all of them pass. A null domain, path or list turns that filter off.
 */
using System;
using Welronix.Remote.Event;
using Welronix.Util;

namespace Welronix.Remote.File
{
  public class FileStorageWatcher : IFileStorageWatcher
  {
    private long id;
    private bool subfolders = true;
    private IFileStorageWatcherCallback cbk;
    private string domain;
    private string path;
    private string[] endswith;
    private string[] contains;
    private FileEvents events;
    /// <summary>
    /// Mask used by the constructors that take no event set; Process then lets every event kind in
    /// it through.
    /// </summary>
    private const FileEvents ALL_FILE_EVENTS = FileEvents.FileAdded | FileEvents.FileRemoved | FileEvents.FileModified | FileEvents.DirectoryAdded | FileEvents.DirectoryRemoved | FileEvents.DirectoryModified;

    public override string ToString()
    {
      return string.Format("{0}[{1}]({2})", path, domain != null ? domain : "ALL", events.ToString());
    }

    public FileStorageWatcher(IFileStorageWatcherCallback cbk, string path, bool subfolders)
    {
      Initialize(cbk, null, path, ALL_FILE_EVENTS, null, null, subfolders);
    }

    public FileStorageWatcher(IFileStorageWatcherCallback cbk, string domain, string path, bool subfolders)
    {
      Initialize(cbk, domain, path, ALL_FILE_EVENTS, null, null, subfolders);
    }

    public FileStorageWatcher(IFileStorageWatcherCallback cbk, string domain, string path, FileEvents events, bool subfolders)
    {
      Initialize(cbk, domain, path, events, null, null, subfolders);      
    }

    public FileStorageWatcher(IFileStorageWatcherCallback cbk, string domain, string path, FileEvents events, string[] endswith, string[] contains, bool subfolders)
    {
      Initialize(cbk, domain, path, events, endswith, contains, subfolders);
    }

    public void Initialize(IFileStorageWatcherCallback cbk, string domain, string path, FileEvents events, string[] endswith, string[] contains, bool subfolders)
    {
      this.subfolders = subfolders;
      // Every constructor comes through here, so the id always starts at 0.
      id = 0;
      this.domain = domain;
      this.path = path;
      this.events = events;
      this.endswith = endswith;
      this.contains = contains;
      this.cbk = cbk;
    }

    public IFileStorageWatcherCallback Callback
    {
      get { return cbk; }
      set { cbk = value; }
    }

    public long Id
    {
      get { return id; }
      set { id = value; }
    }

    public bool Subfolders
    {
      get { return subfolders; }
      set { subfolders = value; }
    }

    public string Domain
    {
      get { return domain; }
      set { domain = value; }
    }

    public string Path
    {
      get { return path; }
      set { path = value; }
    }

    public string[] EndsWith
    {
      get { return endswith; }
      set { endswith = value; }
    }

    public string[] Contains
    {
      get { return contains; }
      set { contains = value; }
    }

    public FileEvents Events
    {
      get { return events; }
      set { events = value; }
    }

    protected bool HasEvent(FileEvents e)
    {
      // True when the event bit is in the mask; the event id from FileEvent is cast to FileEvents
      // to do this test.
      return (events & e) > 0;
    }

    protected bool HasPath(FileEvent e)
    {
      bool ret = false;
      if (path == null)
        ret = true;
      else 
      {
        // With subfolders on, any event path that starts with the watched path matches; with it
        // off, only the same path matches. Both tests are case-sensitive.
        if (subfolders)
        {
          if (e.Path.StartsWith(path))
            ret = true;
        }
        else if (e.Path.Equals(path))
          ret = true;
      }

      return ret;
    }

    public bool Process(FileEvent e)
    {
      bool ret = false;

      // Returns true only when the callback was called, so the caller can tell whether this
      // watcher took the event.
      if (HasEvent((FileEvents)e.EventId))
      {
        if (domain == null || domain.Equals(e.Domain))
        {
          if (HasPath( e))
          {
            if (endswith == null || e.NodeName.IsInList(endswith, true))
            {
              if (contains == null || e.NodeName.IsContainedInList(contains))
              {
                cbk.OnFileStorageEvent(e.Domain, e.Path, e.NodeName, e.NodeId, (FileEvents)e.EventId);
                ret = true;
              }                                        
            }
          }
        }
      }

      return ret;
    }    
  }
}
