/*
 * States of an index entry; each value is a distinct power of two, and none is zero.
 */
namespace Welronix.Remote.VirtualFolders
{
	public enum VFIndexEntryState
	{
		Unknown = 1,
		Ok = 2,
		Get = 4,
		Send = 8,
		Check = 16,
		Error = 32
	}
}
