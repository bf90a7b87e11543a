/*
 * Plain mutable holder for a node's logging settings; attributes carries DeviceInfoTree's bit
 * flags.
 */
namespace Welronix.DeviceInfo
{
	public sealed class LogEntryInfo
	{
		public int attributes;
		public int sampleFreq;
		public int deliveryFreq;
		public long elapsedSample;
		public long elapsedDelivery;
		public long started;
		public string name;
	}
}
