using System;
using System.Linq;


namespace HUMS.Common {
	/// <summary>
	/// A collection of functions for handling time and date conversions
	/// within the HUMS system.
	/// </summary>
	public class TimeConversion {
		/// <summary>
		/// Convert a DateTime value into a UNIX timestamp.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static uint ConvertToUnixTimestamp(DateTime value) {
			//create Timespan by subtracting the value provided from
			//the Unix Epoch
			TimeSpan span = (value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, 0));
			//return the total seconds (which is a UNIX timestamp)
			return (uint)span.TotalSeconds;
		}

		/// <summary>
		/// Convert a UNIX timestamp into a DateTime value
		/// </summary>
		/// <param name="timestamp">a 32 bit wide UNIX timestamp</param>
		/// <returns>a DateTime value equvalent to the UNIX timestamp</returns>
		public static DateTime ConvertFromUnixTimestamp(uint timestamp) {
			// The epoch is built with Kind Unspecified, and AddSeconds keeps that kind.
			DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);		//get UNIX epoch time
			dateTime = dateTime.AddSeconds(timestamp);						//add the UNIX timestamp
			// ToLocalTime treats an Unspecified value as UTC, so the result is the local clock
			// time with Kind Local. A uint covers about 136 years past the epoch.
			return dateTime.ToLocalTime();
		}
	}     // public class TimeConversion
}
