/*
 * Support case status values and session option flags; all is 0x03, billable and ispublic.
 */
using System;
using Welronix.Common;
using Newtonsoft.Json;

namespace Welronix.Remote.Support
{
	public enum CaseStatus
	{
		none = 0,
		open = 1,
		assigned = 2,
		inprogress = 3,
		closed = 4
	}

	[Flags]
	public enum SupportSessionOption
	{
		none = 0,
		billable = 1,
		ispublic = 2,
		all = 0x00000003
	}
}
