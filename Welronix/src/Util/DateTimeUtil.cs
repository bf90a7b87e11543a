using System;

namespace Welronix.Util
{
	/// <summary>
	/// DateTime helper class to assist in manipulating DateTime objects
	/// </summary>
	public class DateTimeUtil
	{
		/// <summary>
		/// Use to round date time objects to a particular accurancy
		/// </summary>
		public enum RoundTo
		{
			Second,
			Minute,
			Hour,
			Day
		};

		/// <summary>
		/// Generate a Random DateTime object between the two DateTimes
		/// </summary>
		/// <param name="from"></param>
		/// <param name="to"></param>
		/// <returns></returns>
		public static DateTime RandomTimeBetween(DateTime from, DateTime to)
		{
			// If to is earlier than from, nMinutes is negative. The result can be up to 59 seconds
			// past whole minutes.
			int nMinutes = (int)(to.Subtract(from).TotalMinutes);
			int nRndMinutes = Random.GetNextInt(0, nMinutes);
			int nRndSeconds = Random.GetNextInt(0, 60);
			
			return from.AddMinutes(nRndMinutes).AddSeconds(nRndSeconds);
		}
		
		/// <summary>
		/// Round a date to the end of the day
		/// </summary>
		/// <param name="d"></param>
		/// <returns></returns>
		public static System.DateTime RoundToEndOfDay(DateTime d)
		{
			// Milliseconds are dropped, so times after 23:59:59.000 are later than this value.
			return new DateTime(d.Year, d.Month, d.Day, 23, 59, 59);
		}
		
		/// <summary>
		/// Round a date to the start of the day
		/// </summary>
		/// <param name="d"></param>
		/// <returns></returns>
		public static DateTime RoundToStartOfDay(DateTime d)
		{
			// The start time is 00:00:01, not midnight.
			return new DateTime(d.Year, d.Month, d.Day, 0, 0, 1);
		}
		
		/// <summary>
		/// Take any DateTime object and round the hours and minutes of
		/// the day to the "RoundTo" accuracy.
		/// </summary>
		/// <param name="d"></param>
		/// <param name="rt"></param>
		/// <returns></returns>
		public static DateTime Round(DateTime d, RoundTo rt)
		{
			// An undefined RoundTo value returns DateTime.MinValue.
			DateTime rounded = new DateTime();
			
			switch(rt)
			{
				case RoundTo.Second:
				{					
					// Kind is lost here and by the other constructors, so the result is
					// Unspecified.
					rounded = new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second);
					
					//if more than half way into second round
					if(d.Millisecond >= 500)
						rounded = rounded.AddSeconds(1);

					break;
				}

				case RoundTo.Minute:
				{
					rounded = new DateTime(d.Year, d.Month, d.Day,
						d.Hour, d.Minute, 0);
					
					//if more than half way into minute. round up
					if(d.Second >= 30)
						rounded = rounded.AddMinutes(1);
										
					break;
				}
							
				case RoundTo.Hour:
				{
					rounded = new DateTime(d.Year, d.Month, d.Day, d.Hour, 0, 0);
					
					//if more than half way into hour. round up
					if(d.Minute >= 30)
						rounded = rounded.AddHours(1);
					
					break;
				}
				
				case RoundTo.Day:
				{
					rounded = new DateTime(d.Year, d.Month, d.Day, 0, 0, 0);
					
					//if more than half way into day. round up
					if(d.Hour >= 12)
						rounded = rounded.AddDays(1);
					
					break;
				}
			}
			
			return rounded;
		}
	}
}
