/*
 * Wraps remote file operations as blocking calls. Each method sends a request through
 * connection.MessageHandler, waits for the reply, and returns null or Timeout when no reply
 * arrives in time. On success it reads the RemoteResult and parses the XML payload. Reads, deletes
 * and copy share one static handler across all connections, while AddDirectory and AddFile use the
 * connection's own. Replies place file metadata and base64 contents in a "/payload/file" element,
 * or a FileGroup/FileInfo element for adds.
 */
using System;
using System.Xml;
using Welronix.Remote;
using Welronix.Serialization;
using Welronix.Util;
using System.Threading;

namespace Welronix.Remote.File
{
  /// <summary>
  /// Blocking request and response wrappers. Each call waits on a shared sync handler with a 60000
  /// ms timeout, or on the connection's handler for the add operations.
  /// </summary>
  public class FileHelper
  {
    /// <summary>
    /// Static, so one handler instance serves every connection and thread that calls these methods.
    /// Each method passes this same object to the send call and then waits on it.
    /// </summary>
    private static RemoteSyncHandler syncHandler = new RemoteSyncHandler(60000);

    public static bool FileExists(Connection connection, string path)
    {
      RemoteResult result;
      // Existence is checked with a file-info request, so no contents are downloaded. Any non-Ok
      // result or a timeout counts as "not found", and the result is discarded.
      return GetFileInfo(connection, path, out result) != null;
    }

    public static string GetTextFile(Connection connection, string path)
    {
      // A null device id has no content, so this takes the plain SendGetFileByPath branch below.
      return GetTextFile( connection, path, null );
    }

    public static string GetTextFile(Connection connection, string path, string impdeviceid )
    {
      string ret = null;
      // When impdeviceid is given, the request is sent on behalf of that device id.
      IMessage response = impdeviceid.HasContent() ? syncHandler.WaitForResponse(connection.MessageHandler.SendGetFileByPath(syncHandler, path, impdeviceid)) : syncHandler.WaitForResponse(connection.MessageHandler.SendGetFileByPath(syncHandler, path));
      if (response != null)
      {
        // Any non-Ok result or a timeout gives null; callers cannot tell these apart.
        if (WelronixMessage.GetResult(response) == RemoteResult.Ok)
        {
          XmlDocument doc = new XmlDocument();
          // Setting XmlResolver to null stops DTD and external entity fetching while server XML is
          // parsed.
          doc.XmlResolver = null;
          doc.LoadXml(response.Data);
          string encoded = doc.SelectSingleNode("/payload/file").InnerText;
          // Decodes the element's base64 text to a UTF-8 string.
          ret = SerializeHelper.FromBase64UTF8(encoded);
        }

      }

      return ret;
    }

    public static XmlDocument GetXmlDocument(Connection connection, string path)
    {
      XmlDocument ret = null;
      // Sends the same request as GetTextFile, but without a device-id option.
      IMessage response = syncHandler.WaitForResponse(connection.MessageHandler.SendGetFileByPath(syncHandler, path));
      if (response != null)
      {
        if (WelronixMessage.GetResult(response) == RemoteResult.Ok)
        {
          XmlDocument doc = new XmlDocument();
          doc.XmlResolver = null;
          doc.LoadXml(response.Data);
          // The payload holds the file as base64 UTF-8 text, which is then parsed as a second XML
          // document.
          string encoded = doc.SelectSingleNode("/payload/file").InnerText;
          string file_data = SerializeHelper.FromBase64UTF8(encoded);
          // Parsing happens only when decoding gave a string. Otherwise the method returns null,
          // just as it does for a failed request.
          if (file_data != null)
          {
            ret = new XmlDocument();
            ret.XmlResolver = null;
            ret.LoadXml(file_data);
          }
        }

      }

      return ret;
    }

    public static byte[] GetFile(Connection connection, string path)
    {
      RemoteResult result;
      Welronix.Remote.File.FileInfo info;
      return GetFile(connection, path, out info, out result);
    }

    /// <summary>
    /// Both out values are set on every path. fi stays null unless the result is Ok, and result
    /// becomes Timeout when no reply arrives.
    /// </summary>
    public static byte[] GetFile(Connection connection, string path, out Welronix.Remote.File.FileInfo fi, out RemoteResult result)
    {
      fi = null;
      byte[] ret = null;
      IMessage response = syncHandler.WaitForResponse(connection.MessageHandler.SendGetFileByPath(syncHandler, path));
      if (response != null)
      {
        result = WelronixMessage.GetResult(response);
        if (result == RemoteResult.Ok)
        {
          XmlDocument doc = new XmlDocument();
          doc.XmlResolver = null;
          doc.LoadXml(response.Data);
          XmlNode fileinfo = doc.SelectSingleNode("/payload/file");
          // Metadata and contents come from the same element: its attributes build the FileInfo
          // and its inner text holds the bytes.
          fi = new Remote.File.FileInfo(fileinfo);
          // Here the bytes are decoded raw, not as text, so binary files survive.
          ret = Convert.FromBase64String(fileinfo.InnerText);
        }

      }
      else
        result = RemoteResult.Timeout;

      return ret;
    }

    public static Welronix.Remote.File.FileInfo GetFileInfo(Connection connection, string path, out RemoteResult result)
    {
      Welronix.Remote.File.FileInfo fi = null;
      // Requests metadata only, so the file's contents are not transferred.
      IMessage response = syncHandler.WaitForResponse(connection.MessageHandler.SendGetFileinfoByPath(syncHandler, path));
      if (response != null)
      {
        result = WelronixMessage.GetResult(response);
        if (result == RemoteResult.Ok)
        {
          XmlDocument doc = new XmlDocument();
          doc.XmlResolver = null;
          doc.LoadXml(response.Data);
          XmlNode fileinfo = doc.SelectSingleNode("/payload/file");
          fi = new Remote.File.FileInfo(fileinfo);
        }
      }
      else
        result = RemoteResult.Timeout;

      return fi;
    }

    public static void DeleteFile(Connection connection, string path, out RemoteResult result)
    {
      // Deletes send connection.Domain with the path. The read requests above send no domain.
      IMessage response = syncHandler.WaitForResponse(connection.MessageHandler.SendRemoveFileByPath(syncHandler, path, connection.Domain));
      if (response != null)
      {
        result = WelronixMessage.GetResult(response);
      }
      else
        result = RemoteResult.Timeout;
    }

    public static void DeleteDirectory(Connection connection, string path, out RemoteResult result)
    {
      // Same shape as DeleteFile, but for a directory.
      IMessage response = syncHandler.WaitForResponse(connection.MessageHandler.SendRemoveDirectoryByPath(syncHandler, path, connection.Domain));
      if (response != null)
      {
        result = WelronixMessage.GetResult(response);
      }
      else
        result = RemoteResult.Timeout;
    }

    public static Remote.File.FileGroup AddDirectory(Connection connection, string path, string name, out RemoteResult result)
    {
      Remote.File.FileGroup fi = null;
      // A local group is built with only its name set. The parent path goes to the send call as a
      // separate argument.
      Remote.File.FileGroup g = Remote.File.FileGroup.New();
      g.Name = name;
      // Add operations use the connection's own sync handler instead of the shared static one.
      IMessage response = connection.SyncHandler.WaitForResponse(connection.MessageHandler.SendAddDirectory(connection.SyncHandler, path, g, connection.Domain));      
      if (response != null)
      {
        XmlDocument doc = new XmlDocument();
        doc.XmlResolver = null;
        doc.LoadXml(response.Data);
        // The result is read from the parsed document, so the payload is loaded before the result
        // is checked, unlike the read methods.
        result = WelronixMessage.GetResult(doc);
        if (result == RemoteResult.Ok)
        {
          // The returned group is parsed from the server's reply, not the local g.
          fi = new Remote.File.FileGroup(doc.SelectSingleNode("/payload/" + Remote.File.FileGroup.XMLNODENAME));
        }
      }
      else
        result = RemoteResult.Timeout;

      return fi;
    }

    public static Remote.File.FileInfo AddFile(Connection connection, string path, string name, byte[] buffer, bool overwrite, bool createpath, out RemoteResult result)
    {
      Remote.File.FileInfo fi = null;
      // overwrite and createpath are passed through unchanged, and the node attribute is always
      // None.
      IMessage response = connection.SyncHandler.WaitForResponse(connection.MessageHandler.SendAddFile(connection.SyncHandler, path, name, buffer, overwrite, createpath, NodeAttribute.None, connection.Domain));
      if (response != null)
      {
        XmlDocument doc = new XmlDocument();
        doc.XmlResolver = null;
        doc.LoadXml(response.Data);
        result = WelronixMessage.GetResult(doc);
        if (result == RemoteResult.Ok)
          fi = new Remote.File.FileInfo(doc.SelectSingleNode("/payload/" + Remote.File.FileInfo.XMLNODENAME));
      }
      else
        result = RemoteResult.Timeout;

      return fi;
    }

    public static void CopyFile(Connection connection, string path, string targetPath, bool createPath, out RemoteResult result)
    {
      IMessage response = syncHandler.WaitForResponse(connection.MessageHandler.SendCopyFile(syncHandler, path, targetPath, createPath ));
      // Copy returns only a result code. Like the reads, it uses the shared handler and sends no
      // domain.
      result = response != null ? WelronixMessage.GetResult(response) : RemoteResult.Timeout;
    }
  }
}
