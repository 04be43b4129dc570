using System;
using HUMS.Common;
using HUMS.ObcuCommunication;
using HUMS.ErrorLog;
using HUMS.ObcuCommand;
using HUMS.ObcuEvents;

namespace HUMS.ObcuCommand
{
	/// <summary>
	/// Provides methods for processing Tach Trigger responses.
	/// </summary>
	class TachTriggerResult : IResponseProcessor
	{
		HUMS_ErrorLog log = new HUMS_ErrorLog();
		private CommandProgressReporter _progress;
		/// <summary>
		/// Event delegate used to report operation progress.
		/// </summary>
		public override CommandProgressReporter Progress
		{
			get { return _progress; }
			set { _progress = value;}
		}

		private SelectedDeviceHandler _AutoSetIDHandler;
		public override SelectedDeviceHandler AutoSetIDHandler
		{
			get { return _AutoSetIDHandler; }
			set { _AutoSetIDHandler = value; }
		}

		/// <summary>
		/// Progress reporting is optional; with no reporter attached, messages are still logged but
		/// not shown.
		/// </summary>
		private void ReportProgress(string msg)
		{
			if (_progress != null) _progress.ReportProgress(msg);
		}
		/// <summary>
		/// Processes a TachTrigger response.
		/// </summary>
		/// <param name="cts">The CommandThreadState reference.</param>
		/// <param name="cmd">The CmdProcCommand reference.</param>
		override public void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
		{
			// The command hasn't returned yet, so don't process it
			if (cmd.status != Command.ResponseStatus.Busy)
			{
				return;
			}
				
			// Only bit 0 of the first response element decides the result; every other bit is
			// ignored here.
			if ((cmd.response[0] & 0x0001) > 0)
			{
				// set results to success
				ReportProgress(log.LogMessage(null,"Tach Trigger Received."));
				// Success ends the polling loop. The Busy branch below is what keeps it going.
				cmd.status = Command.ResponseStatus.Success;
			}else
			{
				// keep waiting
				cmd.status = Command.ResponseStatus.Busy;
				// Each poll that finds no trigger waits 250 ms before returning, so this processor
				// handles at most about four polls per second.
				System.Threading.Thread.Sleep(250); // dont overload the hardware
			}

			return;
		}

		/// <summary>
		/// Cleans up resources indicated in the command structure.
		/// </summary>
		/// <param name="cts">The CommandThreadState reference.</param>
		/// <param name="cmd">The CmdProcCommand reference.</param>
		override public void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
		{
		}
	}
}
