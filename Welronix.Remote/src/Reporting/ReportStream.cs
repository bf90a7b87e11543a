using System;
using System.IO;
using System.Text;

namespace Welronix.Remote.Reporting
{
    /// <summary>
    /// One named output stream of a report, as IWelronixReport.CreateStream makes it.
    /// </summary>
    public class ReportStream
    {
        public ReportStream(string name, string extension, Encoding encoding, string mimeType, Stream stream)
        {
            Name = name;
            Extension = extension;
            Encoding = encoding;
            MimeType = mimeType;
            Stream = stream;
        }

        public string Name { get; private set; }
        public string Extension { get; private set; }
        public Encoding Encoding { get; private set; }
        public string MimeType { get; private set; }
        public Stream Stream { get; private set; }
    }
}
