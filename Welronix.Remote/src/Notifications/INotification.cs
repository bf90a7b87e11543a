/*
 * Severity and action flags for notifications, plus the notification contract with id, domain,
 * timestamps, type, text, severity and read state.
 */
using System;
using Welronix.Common;

namespace Welronix.Remote.Notifications
{
    [Flags]
    public enum SeverityLevel
    {
        Minor = 0x0001,
        Moderate = 0x0002,
        Critical = 0x00008,
        /// <summary>
        /// Critical skips 0x04, so All is 0x0B (1 + 2 + 8).
        /// </summary>
        All = Minor | Moderate | Critical
    }

    public interface INotification : Welronix.Xml.IXmlReadWrite
    {
        string Id { get; set; }
        string Domain { get; set; }
        DateTime Created { get; set; }
        DateTime Modified { get; set; }
        DateTime Expires { get; set; }
        string Type { get; set; }
        string Subject { get; set; }
        string Description { get; set; }
        SeverityLevel SeverityLevel { get; set; }
        bool IsRead { get; set; }
    }

    [Flags]
    public enum NotificationAction
    {
        Read = 0x00000001,
        Email = 0x00000002,
        /// <summary>
        /// All is 0x03, read and email together.
        /// </summary>
        All = Email | Read,
    }
}
