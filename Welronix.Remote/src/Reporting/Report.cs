/*
 * Report delivery flags, render formats, and a disposable, XML-serializable report contract that
 * holds named streams, creates new ones and saves them under a path.
 */
using System;
using System.IO;
using Welronix.Common;
using System.Text;

namespace Welronix.Remote.Reporting
{
    [Flags]
    public enum ReportSubscriptionDelivery
    {
        /// <summary>
        /// Delivery targets combine, so MyReports | Email is 0x0003.
        /// </summary>
        None = 0,
        MyReports = 0x0001,
        Email = 0x0002,
    }

    public enum ReportRenderFormat
    {
        PDF,
        RTF,
        MHTML,
		XLS,
    }

    public interface IWelronixReport : Welronix.Xml.IXmlReadWrite, IDisposable
    {
        ReportRenderFormat Format { get; set; }
        string DocumentName { get; set; }
        string Extension { get; }
        string SaveStreams(string path);
        void AddStream(ReportStream stream);
        ReportStream GetStream(string name);
        Stream CreateStream(string name, string extension, Encoding encoding, string mimeType);
        void ClearStreams();
        ReportStream[] Streams { get; }
    }
}
