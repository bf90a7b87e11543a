using System;
using System.Security.Cryptography.X509Certificates;
using System.Resources;
using Welronix.Common;
using System.Text.RegularExpressions;
using Welronix.Remote.Device;

namespace Welronix.Remote.Messaging
{
    /// <summary>
    /// Only PhoneNumber is pinned to 0; the rest follow in order from 1.
    /// </summary>
    public enum RecipientAddressType {
        PhoneNumber = 0,
        DeviceId,
        Group,
        Domain,
        Other
    }

    public interface IIphoneMessage : IMessageType, Welronix.Xml.IXmlReadWrite
    {
        string PushToken { get; set; }
        string Domain { get; set; }
        byte[] CreatePushNotification();
        /// <summary>
        /// Takes an identifier for the enhanced push notification.
        /// </summary>
        byte[] CreateEnhancedPushNotification(int identifer);
        CertificateType Type { get; }
        string XmlWrite();
    }
}
