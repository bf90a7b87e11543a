/*
 * A contract for a directory entry that can be written to XML and cloned. It carries identity
 * (NodeId, NodeName, Domain), attributes, culture, creation and archive times, metadata, a storage
 * id, an entity type, a load state, notes and an untyped Tag. New builds another node from a
 * domain and a name.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Xml;
using Welronix.Xml;

namespace Welronix.Remote
{
  public interface IDirectoryNode : IXmlReadWrite, ICloneable
  {
    object New(string domain, string name);

    NodeAttribute NodeAttributes { get; set; }
    bool HasNodeAttribute(NodeAttribute attib);

    //
    // assigned by rv
    //
    string NodeId { get; set; }
    string NodeName { get; set; }
    string Culture { get; set; }
    long Created { get; set; }

    Metadata Metadata { get; set; }

    //
    // used by core only
    //
    long StorageId { get; set; }

    EntityType EntityType { get; }
    LoadState LoadState { get; set; }


    bool Archived { get; set; }
    long ArchivedTime { get; set; }
    string Domain { get; set; }
    object Tag { get; set; }
    /// <summary>
    /// The GetMemObject overloads add a default value and a setDefaultValue flag; SetMemObject,
    /// RemoveMemObject and ClearMemObjects change the named objects.
    /// </summary>
    object GetMemObject(string name);
    object GetMemObject(string name, object defaultValue);
    object GetMemObject(string name, object defaultValue, bool setDefaultValue);
    void RemoveMemObject(string name);
    void SetMemObject(string name, object value);
    void ClearMemObjects();

    void AddNote(Note n);
    void RemoveNote(long created);
    List<Note> Notes { get; }

    XmlNode XmlWriteTiny(XmlDocument doc, List<string> properties);
  }
}
