/*
 * Enums and the message contract for sending SMS: originator kind, message class, coding, delivery
 * report flags, waiting indicators, WAP push ports, actions and services, result codes, and the
 * flag set of valid fields.
 */
using System;

namespace Welronix.Remote.Messaging
{
    public enum OriginatorType
	{
		Alpha,
		Numeric,
		Shortcode,
	}

	public enum SmsClass
	{
		None,
		/// <summary>
		/// Class0 has the value 1 because None takes 0, so each enum value is one above its class
		/// number.
		/// </summary>
		Class0,
		Class1,
		Class2,
		Class3,
	}

	public enum SmsCoding
	{
		/// <summary>
		/// The three codings match the GSM 7-bit, 8-bit data and UCS-2 alphabets.
		/// </summary>
		CodeAs7Bit,
		CodeAs8Bit,
		CodeAsUCS2,
	}

	[Flags]
	public enum SmsDeliveryReport
	{
		None = 0,
		DeliveredToPhone = 0x01,
		NonDeliveredToPhone = 0x02,	
		QueuedOnSMSC = 0x04,	
		DeliveredToSMSC = 0x08,		
		NonDeliveredToSMSC = 0x10,
	}

	public enum SmsWaitingIndicator
	{
		None	= 0,
		ActivateVoice = 1,		
		ActivateFax = 2,			
		ActivateEmail = 3,		
		ActivateOther = 4,		
		DeactivateVoice = 5,		
		DeactivateFax = 6,		
		DeactivateEmail = 7,		
		DeactivateOther = 8,
	}

    public enum SmsWapPort
    {
        /// <summary>
        /// 0x0b84 and 0x0b85 are 2948 and 2949, the standard WAP push and secure WAP push ports.
        /// </summary>
        WapPush = 0x0b84,
        WapPushSecure = 0x0b85,
        Welronix = 0x4024
    }

    public enum SmsWapAction {
        SignalNone = 0x05,
        SignalLow = 0x06,
        SignalMedium = 0x07,
        SignalHigh = 0x08,
        SignalDelete = 0x09
    }

    public enum SmsWapService
    {
        Indication = 0x00,
        Loading = 0x01
    }

    public enum MsgResultCode
    {
        None = 0,
        Delivered = 1,
        InProgress = 2,
        Buffered = 3,
        Failed = 6,
        Error = 9,
        Retry = 11
    }

    public interface ISmsMessage : IMessageType
	{
		string From { get; set; }
		OriginatorType FromType { get; set; }
		string Route { get; set; }
		Recipient[] Recipients { get; set; }
		SmsCoding Coding { get; set; }
		SmsClass MessageClass { get; set; }
		SmsWaitingIndicator WaitingIndicator { get; set; }
		SmsDeliveryReport DeliveryReport { get; set; }		
		int Validity { get; set; }
		int Deferred { get; set; }
		bool ReturnPathIndicator { get; set; }

		/// <summary>
		/// Recipients can be set as a whole array or changed one at a time; RemoveRecipient reports
		/// success as a bool.
		/// </summary>
		void AddRecipient(Recipient recipient);
		bool RemoveRecipient(Recipient recipient);
	}

    [Flags]
    public enum WelronixSmsValidFields
    {
        None = 0x00,
        MessageId = 0x01,
        Verb = 0x02,
        Source = 0x04,
        Destination = 0x08,
        ReplyId = 0x10,
        Uri = 0x20,
        Hash = 0x40,
        /// <summary>
        /// Default is 0x0A, verb and destination together; All is 0x7F, every named field bit.
        /// </summary>
        Default = Verb | Destination,
        All = MessageId | ReplyId | Verb | Source | Destination | Uri | Hash
    }
}
