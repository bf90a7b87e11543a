/*
 * Holds the state shared by file and group nodes in the remote file tree: parent id, root-relative
 * path, attribute flags, a last-write stamp and a list of permission entries. The permission list
 * is guarded by locking on the list itself, and every method that reads or changes it takes that
 * lock. HasPermission checks a user against those entries, and XmlWrite/XmlRead store all these
 * fields next to whatever the base class writes. Create builds the right concrete subclass from an
 * XML element, and CloneBase and Update copy the state from another instance.
 */
using System;
using System.Xml;
using Welronix.Xml;
using Welronix.Serialization;
using System.Collections.Generic;
using Welronix.Util;
using Welronix.Remote.User;

namespace Welronix.Remote.File
{
  public abstract class FileBase : DirectoryNode
  {
    protected FileBase()
    {}

    /// <summary>
    /// Wrapped in SafeLong and not a plain long, so the getter and setter of LastWrite go through
    /// its Value.
    /// </summary>
    private SafeLong lastWrite = new SafeLong(0);  
    protected string parentId;
    protected string path;
    protected FileAttribute fileAttributes;
    protected List<FileNodePermission> pnodes = new List<FileNodePermission>();

    public FileAttribute FileAttributes
    {
      get { return fileAttributes; }
      set { fileAttributes = value; }
    }
    
    /// <summary>
    /// Timestamp that indicates the last write operation to the file.
    /// Use this for caching.
    /// </summary>
    public long LastWrite
    {
      get { return lastWrite.Value; }
      set { lastWrite.Value = value; }
    }

    public bool HasFileAttribute(FileAttribute attrib)
    {
      // True when any bit of the mask is set, not only when all of them are; for example, a
      // combined mask of two flags matches a value that carries just one of them.
      return (fileAttributes & attrib) > 0;
    }

    public void AddFileAttribute(FileAttribute attrib)
    {
      fileAttributes = AddFileAttribute(fileAttributes, attrib);
    }

    public void SetFileAttribute(FileAttribute attrib)
    {
      fileAttributes = attrib;
    }

    public void RemoveFileAttribute(FileAttribute attrib)
    {
      fileAttributes = RemoveFileAttribute(fileAttributes, attrib);
    }

    /// <summary>
    /// Static helpers that work on a flags value passed in and return the result; the instance
    /// methods above store that result in fileAttributes.
    /// </summary>
    public static FileAttribute RemoveFileAttribute(FileAttribute flags, FileAttribute remove)
    {
      // Clears every bit of the mask that is set; bits that are not set stay clear.
      if (HasFileAttribute(flags, remove))
        return flags & ~remove;

      return flags;
    }

    public static FileAttribute AddFileAttribute(FileAttribute flags, FileAttribute add)
    {
      // Ors the mask in only when at least one of its bits is missing; a value that already holds
      // every bit comes back unchanged.
      if ((flags & add) != add)
        return flags | add;

      return flags;
    }

    public static bool HasFileAttribute(FileAttribute flags, FileAttribute f)
    {
      return (flags & f) > 0;
    }

    public static FileBase Create(XmlNode node)
    {
      // Chooses the subclass by the element name alone; any other name throws, so callers must
      // pass an element written by FileGroup or FileInfo.
      if (node.Name.Equals(FileGroup.XMLNODENAME))
        return new FileGroup(node);
      else if (node.Name.Equals(FileInfo.XMLNODENAME))
        return new FileInfo(node);

      throw new Exception("Unknown XmlNode!");
    }

    /// <summary>
    /// The id of the parent directory (id == signature).
    /// </summary>
    public string ParentId
    {
      get { return parentId; }
      set { parentId = value; }
    }

    /// <summary>
    /// Root directory (domain) relative path.
    /// </summary>
    public string Path
    { 
      get { return path; }
      set { path = value; }
    }

    public List<FileNodePermission> PermissionNodeList
    {
      get 
      { 
        // Returns a new list each time, so callers can walk or change the result without holding
        // the lock; the entries in it are the same objects held here.
        lock (pnodes)
          return pnodes.Count > 0 ? new List<FileNodePermission>(pnodes) : new List<FileNodePermission>();
      }

      set 
      {
        lock(pnodes)
        {
          pnodes.Clear();

          if (value != null && value.Count > 0)
            pnodes.AddRange(value);
        }
      }
    }

    public bool HasPermissions()
    {
      lock (pnodes)
        return pnodes.Count > 0;
    }

    public void ClearPermissionNodes()
    {
      lock (pnodes)
        pnodes.Clear();
    }

    public bool PermissionsEquals(List<FileNodePermission> plist)
    {
      lock (pnodes)
      {
        // Lists of different length are never equal; for equal length, each incoming entry must
        // match an entry here by value and type (value case ignored) and carry the same Permission
        // flags; Options are not part of the comparison.
        bool equals = pnodes.Count == plist.Count;
        if (equals && pnodes.Count > 0)
        {
          foreach (FileNodePermission fp in plist)
          {
            FileNodePermission op = pGetPermission(pnodes, fp.Value, fp.NodeType);
            if (op == null || op.Permission != fp.Permission)
            {
              equals = false;
              break;
            }          
          }
        }

        return equals;
      }
    }

    public void SetPermissionNodes(List<FileNodePermission> plist)
    {
      lock (pnodes)
      {
        pnodes.Clear();
        pnodes.AddRange(plist);
      }
    }

    public void AddPermissionNode(FileNodePermission fp)
    {
      lock(pnodes)
        pnodes.Add(fp);
    }

    public FileNodePermission SetPermission(string value, FilePermissionType t, FilePermissionFlag permissions, FilePermissionOption options)
    {
      FileNodePermission fp = null;

      // A null value becomes the result of StringUtil.NotNull, so lookups and new entries use the
      // same key for a null input.
      value = StringUtil.NotNull(value);

      lock (pnodes)
      {
        // Entries are keyed by value and type, so setting an existing pair overwrites its flags
        // and options in place and never adds a second entry.
        fp = pGetPermission(pnodes, value, t);
        if (fp == null)
        {
          fp = FileNodePermission.New(value, t, permissions, options);
          pnodes.Add(fp);
        }
        else
        {
          fp.Permission = permissions;
          fp.Options = options;
        }
      }

      return fp;
    }

    public void RemovePermission(FileNodePermission fp)
    {
      lock (pnodes)
        pnodes.Remove(fp);
    }

    public bool HasPermission(IUser user, string userpath, FilePermissionFlag permission, FilePermissionOption op)
    {
      bool has = false;

      // Walks entries in list order and stops at the first that grants access. An entry counts
      // only if it holds every bit of the asked permission and, unless op is None, the option.
      // Everyone grants with no user; Privilege, Role and User need a non-null user; UserGroup
      // needs a userpath that starts with the entry value, ignoring case, for example a userpath
      // starting with the value "/staff" matches "/staff/sales". With an empty list the result is
      // false.
      lock (pnodes)
      {
        if (pnodes.Count > 0)
        {
          foreach (FileNodePermission fp in pnodes)
          {
            if (fp.Permission.HasFlag(permission))
            {
              if (op == FilePermissionOption.None || fp.Options.HasFlag(op))
              {
                if (fp.NodeType == FilePermissionType.Everyone)
                  has = true;
                else if (fp.NodeType == FilePermissionType.Privilege && fp.Value.HasContent() && user != null)
                  has = user.HasPrivilege(fp.Value);
                else if (fp.NodeType == FilePermissionType.Role && fp.Value.HasContent() && user != null)
                  has = user.HasRole(fp.Value);
                else if (fp.NodeType == FilePermissionType.User && fp.Value.HasContent() && user != null)
                  has = ((IDirectoryNode)user).NodeId.Equals(fp.Value, StringComparison.CurrentCultureIgnoreCase);
                else if (fp.NodeType == FilePermissionType.UserGroup && fp.Value.HasContent() && userpath.HasContent())
                  has = userpath.StartsWith(fp.Value, StringComparison.CurrentCultureIgnoreCase);                
              }
            }

            if (has)
              break;
          }
        }        
      }

      return has;
    }

    private FileNodePermission pGetPermission(List<FileNodePermission> list, string value, FilePermissionType t)
    {
      FileNodePermission fp = null;
      foreach (FileNodePermission f in list)
      {
        if (f.Is(value, t))
        {
          fp = f;
          break;
        }
      }

      return fp;
    }

    #region Serialization

    public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
    {
      XmlNode root = base.XmlWrite(doc, wt);

      // Attributes are added to the node the base class wrote, so XmlRead must call the base first
      // to read the same node.
      XmlHelper.AppendAttribute(doc, root, "pid", this.parentId);
      XmlHelper.AppendAttribute(doc, root, "path", this.path);
      XmlHelper.AppendAttribute(doc, root, "fattrib", this.fileAttributes.ToString());
      XmlHelper.AppendAttribute(doc, root, "lastwrite", this.lastWrite.Value.ToString());

      lock (pnodes)
      {
        XmlElement pnoderoot = doc.CreateElement("pnodes");
        root.AppendChild(pnoderoot);

        foreach (FileNodePermission fp in pnodes)
          pnoderoot.AppendChild(fp.XmlWrite(doc, wt));
      }

      return root;
    }

    public override bool XmlRead(XmlNode node)
    {
      if (base.XmlRead(node))
      {
        this.parentId = XmlHelper.GetAttribute(node, "pid", this.parentId);
        this.path = XmlHelper.GetAttribute(node, "path", this.path);

        // Parsing ignores case and reads the name text written by ToString in XmlWrite; a missing
        // attribute falls back to None and a missing lastwrite to 0.
        this.fileAttributes = (FileAttribute)Enum.Parse(typeof(FileAttribute), XmlHelper.GetAttribute(node, "fattrib", FileAttribute.None.ToString()), true);
        this.lastWrite.Value = XmlHelper.GetAttributeAsLong(node, "lastwrite", 0);

        lock (pnodes)
        {
          // The old entries are dropped before reading, so the list holds only what the node
          // lists; a missing or empty pnodes element leaves it empty.
          pnodes.Clear();
          XmlNode pnoderoot = XmlHelper.GetElement(node, "pnodes");
          if (pnoderoot != null && pnoderoot.HasChildNodes)
          {
            foreach (XmlNode n in pnoderoot.ChildNodes)
              pnodes.Add(new FileNodePermission(n));
          }
        }

        return true;
      }

      return false;
    }
         
    #endregion

    #region Clone

    /// <summary>
    /// The clone gets the same FileNodePermission instances, not copies of them.
    /// </summary>
    protected object CloneBase(FileBase fb)
    {
      fb = base.CloneBase(fb) as FileBase;

      fb.path = path;
      fb.parentId = parentId;
      fb.fileAttributes = fileAttributes;
      fb.lastWrite.Value = lastWrite.Value;

      lock (pnodes)
      {
        fb.ClearPermissionNodes();
        foreach (FileNodePermission fp in pnodes)
          fb.AddPermissionNode(fp);
      }

      return fb;
    }

    /// <summary>
    /// Copies names, flags, permission entries and the last-write stamp from fb, but not ParentId
    /// or Path.
    /// </summary>
    public virtual void Update(FileBase fb)
    {
      fileAttributes = fb.FileAttributes;
      nodeAttribute = fb.NodeAttributes;
      NodeName = fb.NodeName;

      ClearPermissionNodes();

      foreach (FileNodePermission fp in fb.PermissionNodeList)
        AddPermissionNode(fp);

      lastWrite.Value = fb.lastWrite.Value;
    }

    #endregion
  }
}
