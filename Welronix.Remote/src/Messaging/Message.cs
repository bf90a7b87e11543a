/*
 * Message kinds with power-of-two values but no Flags attribute, and the interface that reports
 * the kind of a message.
 */
namespace Welronix.Remote.Messaging
{
	public enum MessageType
	{
		Unknown			= 0,
		Mail			= 1,
		TextSms			= 2,
		BinarySms       = 4,
		IphonePush		= 8,
        GoogleCloud     = 0x10,
        WindowsNotification = 0x20
	}

    public interface IMessageType
    {
        MessageType MessageType { get; }
    }
}
