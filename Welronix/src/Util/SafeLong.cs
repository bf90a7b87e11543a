using System.Threading;

namespace Welronix.Util
{
	/// <summary>
	/// A long that several threads may read and change at once (Interlocked).
	/// </summary>
	public class SafeLong
	{
		private long value;

		public SafeLong()
		{
		}

		public SafeLong(long value)
		{
			this.value = value;
		}

		public long Value
		{
			get { return Interlocked.Read(ref value); }
			set { Interlocked.Exchange(ref this.value, value); }
		}

		public long Increment()
		{
			return Interlocked.Increment(ref value);
		}

		public long Decrement()
		{
			return Interlocked.Decrement(ref value);
		}

		/// <summary>
		/// Adds n and returns the new value.
		/// </summary>
		public long Append(long n)
		{
			return Interlocked.Add(ref value, n);
		}

		/// <summary>
		/// Sets the value from its text; text that is not a number leaves it unchanged.
		/// </summary>
		public void Parse(string s)
		{
			long v;
			if (long.TryParse(s, out v))
				Value = v;
		}

		public override string ToString()
		{
			return Value.ToString();
		}
	}
}
