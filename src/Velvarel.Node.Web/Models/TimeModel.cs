/*
 * Holds a time of day as a 12-hour text plus an AM/PM period, and converts both ways through the
 * Time property. Reading Time parses TimeString in the current culture, then adds twelve hours for
 * PM. Writing Time formats the hour on a 12-hour clock and picks the period from the hour.
 */
using System;
using System.Threading;
using Velvarel.Node.Web.Utility;

namespace Velvarel.Node.Web.Models
{
    /// <summary>
    /// Model for time.
    /// </summary>
    public class TimeModel
    {
        /// <summary>
        /// Time of day.
        /// </summary>
        public TimeSpan Time
        {
            get
            {
                DateTime result;
                if (DateTime.TryParseExact(TimeString, new[] { "%h", "h:mm", "hh:mm" }, Thread.CurrentThread.CurrentCulture, System.Globalization.DateTimeStyles.None, out result))
                {
                    // A parsed hour of 12 is folded to zero first, so "12:30" becomes 0:30 for AM
                    // and 12:30 for PM.
                    TimeSpan timeOfDay = result.TimeOfDay.Hours == 12 ? result.TimeOfDay.Add(TimeSpan.FromHours(-12)) : result.TimeOfDay;
                    if (Period == Meridiem.PM)
                    {
                        return timeOfDay + new TimeSpan(12, 0, 0);
                    }
                    return timeOfDay;
                }
                else
                {
                    // Null or unparseable text yields midnight instead of throwing.
                    return TimeSpan.FromTicks(0);
                }
            }
            set
            {
                // "h:mm" turns 13:05 into "1:05"; Period carries the afternoon back.
                TimeString = DateTime.Today.Add(value).ToString("h:mm");
                Period = value.Hours >= 12 ? Meridiem.PM : Meridiem.AM;
            }
        }

        /// <summary>
        /// String expression of time.
        /// </summary>
        public string TimeString { get; set; }

        /// <summary>
        /// <seealso cref="Meridiem"/>.
        /// </summary>
        public Meridiem Period { get; set; }
    }
}
