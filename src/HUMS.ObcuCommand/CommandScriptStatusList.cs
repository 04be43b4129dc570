using System;
using System.Collections.Generic;
using HUMS.Configuration;

namespace HUMS.ObcuCommand
{
    /// <summary>
    /// Run history for one command script, keyed by its scriptIndex in CommandScriptStatusList.
    /// </summary>
    class CommandScriptStatus
    {
		public int index;		// index of the command script
		public DateTime lastRunTime;	// last date/time command was run
		public bool lastSucceeded;		// last run of command was successful

		public CommandScriptStatus(int idx)
		{
			index = idx;
			// DateTime.MinValue marks "never run"; ScriptReadyToRun checks for exactly this value.
			lastRunTime = DateTime.MinValue;
			lastSucceeded = false;
		}
    }

    class CommandScriptStatusList: SortedList<int, CommandScriptStatus>
    {
		/// <summary>
		/// Given scriptTimestamp determine if script is ready to run based
		/// upon prerequisite command scripts succeeded and time since last
		/// successful run
		/// </summary>
		/// <param name="script"></param>
		/// <param name="scriptTimestamp"></param>
		/// <returns></returns>
		public bool ScriptReadyToRun(AcquisitionScript script, DateTime scriptTimestamp)
		{
			bool readyToRun = true;
			// A prerequisite index of 0 means none. A prerequisite not yet in the list counts as
			// met, and it is only added when its own script is reached in a timed pass.
			if (script.prerequisiteScriptIndex != 0)
			{
				if (ContainsKey(script.prerequisiteScriptIndex))
					readyToRun = this[script.prerequisiteScriptIndex].lastSucceeded;
			}
			if (readyToRun)
			{
				int iScript = script.scriptIndex;
				uint period = script.period;
				// A script whose index is not in the list is never ready.
				readyToRun = false;
				if (ContainsKey(iScript))
				{
					if (this[iScript].lastRunTime == DateTime.MinValue)
					{
						readyToRun = true;
					}
					else if ((scriptTimestamp - this[iScript].lastRunTime).TotalMinutes > period)
					{
						readyToRun = true;
					}
				}
			}
			return readyToRun;
		}

		public void SetLastRunTime(int index, DateTime lastRunTime)
		{
			// Unknown indexes are ignored without error; the same applies to SetLastSucceeded.
			if (ContainsKey(index))
				this[index].lastRunTime = lastRunTime;
		}

		public bool LastSucceeded(int index)
		{
			if (ContainsKey(index))
				return this[index].lastSucceeded;
			// An unknown index reads as not succeeded.
			return false;
		}

		public void SetLastSucceeded(int index, bool newState)
		{
			if (ContainsKey(index))
				this[index].lastSucceeded = newState;
		}
    }
}
