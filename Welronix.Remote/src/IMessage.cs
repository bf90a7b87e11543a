/*
 * A contract for a message with id, reply id, source, destination, type, method, data, timing and
 * result. Messages are written to and read from XML strings, or written through an XmlWriter. The
 * CreateReplyMessage overloads build a reply from a result, from data, or from both.
 */
using System;
using System.Xml;

namespace Welronix.Remote
{
  public interface IMessage
  {
    string Id { get; }
    string ReplyId { get; }
    string Source { get; set; }
    string Destination { get; set; }
    MessageType Type { get; set; }
    string Method { get; set; }
    string Data { get; set; }


    XmlNode GetDataNode(string xpath);

    bool Reply { get; set; }
    long Time { get; }
    int TimeBias { get; }
    RemoteResult Result { get; }

    bool XmlRead(string xml);
    string XmlWrite();
    string XmlPrettyWrite();
    bool XmlWrite(ref XmlWriter writer);
    string SmsWrite(string data);

    IMessage CreateReplyMessage(RemoteResult r);
    IMessage CreateReplyMessage(string data);
    IMessage CreateReplyMessage(string payload, RemoteResult r);
  }
}
