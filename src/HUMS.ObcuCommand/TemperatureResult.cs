using System;
using HUMS.Common;
using HUMS.ObcuCommunication;
using HUMS.ObcuCommand;
using HUMS.ObcuEvents;

namespace HUMS.ObcuCommand
{
	/// <summary>
	/// Provides methods for processing Get Temp responses.
	/// </summary>
	public class TemperatureResult : IResponseProcessor
	{
		private CommandProgressReporter _progress;
		/// <summary>
		/// Event delegate used to report operation progress.
		/// </summary>
		public override CommandProgressReporter Progress
		{
			get { return _progress; }
			set { _progress = value;}
		}

		/// <summary>
		/// Last value read from the device. It is 0 until the first response is processed.
		/// </summary>
		private float temperature;

		private SelectedDeviceHandler _AutoSetIDHandler;
		public override SelectedDeviceHandler AutoSetIDHandler
		{
			get { return _AutoSetIDHandler; }
			set { _AutoSetIDHandler = value;}
		}

		private void ReportProgress(string msg)
		{
			if (_progress != null) _progress.ReportProgress(msg);
		}

		/// <summary>
		/// Returns the cached value only; it does not query the device.
		/// </summary>
		public override float GetCurrentSensorTemp()
		{ 
			return temperature;
		}
		
		/// <summary>
		/// Processes a Get Temperature response.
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
			
			// The temperature is a float at offset 0 of the response.
			float temp = Command.ExtractSingle(cmd.response, 0);
			temperature = temp;	
			// temp.ToString() uses the current culture, so the decimal separator in this message
			// depends on the locale.
			ReportProgress("Temperature Acquisition Suceeded with Value: " + temp.ToString() + " C\n");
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
