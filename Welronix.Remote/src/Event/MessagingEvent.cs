/*
 * Bit-flag SMS and mail delivery outcomes; bits 0x08 and 0x10 have no member here.
 */
using System;
using Welronix.Common;

namespace Welronix.Remote.Event
{
	[Flags]
	public enum MessagingEvent
	{
		Unknown                = 0,
		SmsDelivered           = 0x00000001,
		SmsFailed              = 0x00000002,
		SmsInProgress          = 0x00000004,
		MailFailed             = 0x00000020,
		MailDelivered          = 0x00000040,
	}
}
