/*
 * Bit-flag info event kinds; Task is the only nonzero kind.
 */
using System;

namespace Welronix.Remote.Event
{
	[Flags]
	public enum InfoEvents
	{
		Unknown = 0,
		Task =				0x00000001
	}
}
