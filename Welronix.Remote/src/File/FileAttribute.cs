/*
 * Bit-flag attributes of a file entry; None means no attribute is set.
 */
using System;

namespace Welronix.Remote.File
{
	[Flags]
	public enum FileAttribute
	{
		None	= 0x00,
		Dynamic = 0x01,
		Link	= 0x02,
		Server = 0x04,
		Share = 0x08,
		Sync = 0x10
	}
}
