using System;
using HUMS.Common;
using HUMS.ObcuCommunication;
using HUMS.ErrorLog;
using HUMS.ObcuCommand;
using HUMS.ObcuEvents;

namespace HUMS.ObcuCommand
{
	/// <summary>
	/// Provides methods for processing SetRawData responses.
	/// </summary>
	public class SetRawDataResult : IResponseProcessor
	{
		HUMS_ErrorLog log = new HUMS_ErrorLog();
		private CommandProgressReporter _progress;
		/// <summary>
		/// Event delegate used to report operation progress.
		/// </summary>
		public override CommandProgressReporter Progress
		{
			get { return _progress; }
			set	{ _progress = value; }
		}

		private SelectedDeviceHandler _AutoSetIDHandler;
		public override SelectedDeviceHandler AutoSetIDHandler
		{
			get { return _AutoSetIDHandler; }
			set  { _AutoSetIDHandler = value;}
		}

		private void ReportProgress(string msg)	
		{
			if (_progress != null) _progress.ReportProgress(msg);
		}

		/// <summary>
		/// Processes a SetRawData response.
		/// </summary>
		/// <param name="cts">The CommandThreadState reference.</param>
		/// <param name="cmd">The CmdProcCommand reference.</param>
		override public void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
		{
			// Any status other than Busy closes the input stream and ends processing.
			if (cmd.status != Command.ResponseStatus.Busy)
			{
				if (cmd.inStream != null)
				{
					cmd.inStream.Close();
				}
				return;
			}

			if (cmd.inStream != null)
			{
				byte[] newParams = null;
				if (cmd.inStream.EndOfStream)
				{
					cmd.status = Command.ResponseStatus.Success;
					cmd.inStream.Close();
				}
				else
				{
					//read from stream
					int i = 0;
					newParams = new Byte[4096 + 12];
					int loc = 0 + 12;
					int newParamsSize = 0;
					// Reads up to 1024 lines, one float per line. At 4 bytes each, that fills the
					// 4096-byte data area.
					for (i = 0; i < 1024; i++)
					{
						try
						{
							string dataStr = cmd.inStream.ReadLine(); 
							if (dataStr == null)
							{
								break;
							}
							// Single.Parse uses the current culture, so the number format in the
							// file must match it.
							float dataFloat = Single.Parse(dataStr);

							Command.AddParameter(ref newParams, ref loc, dataFloat);
							newParamsSize = newParamsSize + 4;
						}
						catch	
						{
							// A parse or read failure fails the whole transfer, resets the retry
							// count, and closes the stream.
							cmd.retryCount = 0;
							cmd.status = Command.ResponseStatus.Fail;
							cmd.inStream.Close();
							return;
						}
					}

					// When no values were read, the transfer ends without sending an empty block.
					if (newParamsSize == 0)
					{
						cmd.status = Command.ResponseStatus.Success;
						cmd.inStream.Close();
					}
					else
					{
						if (newParamsSize < 4096)
						{
							// Example: 100 values make 400 data bytes, so the array is 412 bytes
							// long.
							byte[] newParamsNoEmpties = new Byte[newParamsSize + 12];
							Array.Copy(newParams, 0 + 12, newParamsNoEmpties, 0 + 12, newParamsSize);
							newParams = newParamsNoEmpties;
						}
						// The first header value is carried over from the current cmdParam, so
						// every block repeats the same leading value.
						int dataIndex = Command.ExtractInteger(cmd.cmdParam, 0);
						loc = 0;
						Command.AddParameter(ref newParams, ref loc, dataIndex);
						Command.AddParameter(ref newParams, ref loc, cmd.processedSizeBytes);
						Command.AddParameter(ref newParams, ref loc, newParamsSize);
						cmd.cmdParam = newParams;
						cmd.processedSizeBytes += newParamsSize;
						cmd.status = Command.ResponseStatus.Busy;
						cmd.retryCount++;
					}
				}
			}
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
