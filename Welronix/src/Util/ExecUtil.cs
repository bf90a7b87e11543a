using System;
using System.Xml;
using Welronix.Xml;

namespace Welronix.Util
{
	/// <summary>
	/// Schedule of a daily, weekly or monthly execution.
	/// </summary>
	public class ExecUtil : IXmlReadWrite
	{
		public static string XMLNODENAME = "executil";
		
		protected TimeSpan execTime;
		protected ExecuteType execType;
		protected Days execWeekDays;
		protected int execMonthlyDay;
		
		public ExecUtil()
		{
		}
		
		public ExecUtil(XmlNode node)
		{
			// A node with a different name makes this throw. Bad attribute values throw from Parse
			// inside XmlRead.
			if(!this.XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}
		
		/// <summary>
		/// Time to Execute
		/// </summary>
		public TimeSpan Time 	
		{ 
			get { return this.execTime; } 
		} 
		
		/// <summary>
		/// Type of Execution, Daily, Weekly or Monthly
		/// </summary>
		public ExecuteType ExecutionType
		{
			get { return this.execType; }
		}
		
		/// <summary>
		/// Days of the week to run the task
		/// </summary>
		public Days ExecutionDays
		{
			get { return this.execWeekDays; }
		}
		
		/// <summary>
		/// The Day of the Month to Execute
		/// </summary>
		public int ExecutionMonthlyDay
		{
			get { return this.execMonthlyDay; }
		}
		
		/// <summary>
		/// Schedule an Execution of the Month at a given Time of Day
		/// </summary>
		/// <param name="day"></param>
		/// <param name="time"></param>
		public void ExecuteMonthly(int day, TimeSpan time)
		{
			this.execType = ExecuteType.Monthly;			
			this.execMonthlyDay = day;
			this.execTime = time;
		}
		
		/// <summary>
		/// Schedule an Execution Weekly at a given time of day.
		/// </summary>
		/// <param name="days"></param>
		/// <param name="time"></param>
		public void ExecuteWeekly(Days days, TimeSpan time)	
		{
			this.execType = ExecuteType.Weekly;
			this.execWeekDays = days;
			this.execTime = time;
		}
		
		/// <summary>
		/// Schedule an Execution Daily at a given time of day.
		/// </summary>
		/// <param name="time"></param>
		public void ExecuteDaily(TimeSpan time)	
		{
			this.execType = ExecuteType.Daily;
			// execWeekDays and execMonthlyDay keep their old values from any earlier setting.
			this.execTime = time;
		}

		/// <summary>
		/// Given a Runtime of a day - Calculate the actual Next DateTime of Execution
		/// </summary>
		/// <param name="timeOfDay">The time between 0 and 24 hours</param>
		/// <returns></returns>
		public DateTime GetNextExecution(TimeSpan timeOfDay)
		{
			switch (this.execType)
			{
				case ExecuteType.Daily:
					return this.GetNextDailyExecution(timeOfDay, Days.All);
				
				case ExecuteType.Weekly:
					return this.GetNextDailyExecution(timeOfDay, this.execWeekDays);					
					
				case ExecuteType.Monthly:
					// The configured day of the month is passed on to GetNextMonthlyExecution.
					return this.GetNextMonthlyExecution(timeOfDay, this.ExecutionMonthlyDay);
				
				default:
					// An undefined type gives DateTime(0), which is the same as DateTime.MinValue.
					return new DateTime(0);			
			}		
		}

		/// <summary>
		/// calculate the next weekly execution of a workitem
		/// </summary>
		/// <param name="timeOfDay"></param>
		/// <param name="validDays"></param>
		/// <returns></returns>
		private DateTime GetNextDailyExecution(TimeSpan timeOfDay, Days validDays)
		{
			// Returns DateTime(0) when no day is allowed.
			if(validDays == Days.NoDay)
				return new DateTime(0);
			
			DateTime nDay = System.DateTime.Now;
			int nDaysAfter = this.execTime.CompareTo(timeOfDay) < 0 ? 1 : 0;
			int day = ((int)nDay.DayOfWeek + nDaysAfter) % 7;
			
			do
			{
				// The DayOfWeek name is mapped to Days by name, so the Days members must spell the
				// weekday names exactly.
				Days curDay = (Days)Enum.Parse(typeof(Days), ((DayOfWeek)day).ToString());
				
				// Starting from today, or tomorrow once today's time has passed, this finds how many days away the first allowed weekday is,
				// wrapping from Saturday (6) to Sunday (0).
				if((validDays & curDay) > 0)
					break;
			
				if(day < 6)
					day++;
				else day = 0;
				
				nDaysAfter++;
			}while(nDaysAfter < 7);

			DateTime exec = new DateTime(nDay.Year, nDay.Month, 
				nDay.Day, this.execTime.Hours, this.execTime.Minutes, 
				this.execTime.Seconds
			);
			
			if(nDaysAfter > 0)
				exec = exec.AddDays(nDaysAfter);
			else if(this.execTime.CompareTo(timeOfDay) < 0)
				exec = exec.AddDays(1);

			return exec;
		}

		/// <summary>
		/// Work out the next monthly execution
		/// </summary>
		/// <param name="timeOfDay"></param>
		/// <param name="dayOfMonth"></param>
		/// <returns></returns>
		private DateTime GetNextMonthlyExecution(TimeSpan timeOfDay, int dayOfMonth)
		{
			DateTime now = System.DateTime.Now;
			if(dayOfMonth < 1)
				dayOfMonth = now.Day;
			
			DateTime ret = new DateTime(now.Year, now.Month, 
				Math.Min(dayOfMonth, DateTime.DaysInMonth(now.Year, now.Month)), this.execTime.Hours, this.execTime.Minutes, 
				this.execTime.Seconds);

			// Once this month's day, or its time on that day, has passed, next month's day is used.
			// A day beyond the month's length becomes the month's last day.
			if(ret.Day < now.Day || (ret.Day == now.Day && this.execTime.CompareTo(timeOfDay) < 0))
			{
				DateTime next = now.AddMonths(1);
				ret = new DateTime(next.Year, next.Month, 
					Math.Min(dayOfMonth, DateTime.DaysInMonth(next.Year, next.Month)), this.execTime.Hours, this.execTime.Minutes, 
					this.execTime.Seconds);
			}
			
			return ret;
		}
		
		#region Xml Serializtion		
		/// <summary>
		/// Get the XmlNode Name
		/// </summary>
		public virtual string XmlNodeName
		{
			get { return ExecUtil.XMLNODENAME; }
		}

		/// <summary>
		/// Write an ExecUtil object into an XmlNode object
		/// </summary>
		/// <param name="doc"></param>
		/// <param name="wt"></param>
		/// <returns></returns>
		public virtual XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			XmlElement node = doc.CreateElement(this.XmlNodeName);

			XmlHelper.AppendAttribute(doc, node, 
				"exectype", this.ExecutionType.ToString());
			XmlHelper.AppendAttribute(doc, node, 
				"exectime", string.Format("{0}:{1}:{2}", 
					this.Time.Hours, this.Time.Minutes, this.Time.Seconds));
			XmlHelper.AppendAttribute(doc, node,
				"execweekdays", this.ExecutionDays.ToString());
			XmlHelper.AppendAttribute(doc, node,
				"execmonthlyday", this.ExecutionMonthlyDay.ToString());
			
			return node;
		}

		/// <summary>
		/// Read an ExecUtil object from an XmlNode object
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		public virtual bool XmlRead(XmlNode node)
		{
			// Only the node name is lowercased. This matches because XMLNODENAME is lowercase, but
			// an override of XmlNodeName with capitals would never match.
			if(node.Name.ToLower().Equals(this.XmlNodeName))
			{
				this.execType = (ExecuteType)Enum.Parse(typeof(ExecuteType), 
					XmlHelper.GetAttribute(node, "exectype"));
				
				// The time must have at least three colon-separated parts, or indexing throws.
				string[] time = XmlHelper.GetAttribute(node, "exectime", "00:00:00").Split(new char[] { ':' });
				
				this.execTime = new TimeSpan(Int32.Parse(time[0]), Int32.Parse(time[1]), Int32.Parse(time[2]));

				this.execWeekDays = (Days)Enum.Parse(typeof(Days), 
					XmlHelper.GetAttribute(node, "execweekdays")); 
			
				this.execMonthlyDay = Int32.Parse(
					XmlHelper.GetAttribute(node, "execmonthlyday", "0"));

				return true;
			}
			
			return false;
		}
		#endregion
	}
}
