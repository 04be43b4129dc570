using System;
using HUMS.ErrorLog;
using HUMS.Common;
using HUMS.ObcuCommunication;
using HUMS.ObcuCommand;
using HUMS.ObcuEvents;

namespace HUMS.ObcuCommand
{
	/// <summary>
	/// Provides methods for processing SetProgram responses.
	/// </summary>
	public class SetProgramResult : IResponseProcessor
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
		/// Processes a SetProgram response.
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

			// Sends the file in blocks of up to 4096 bytes. Each block is preceded by 12 bytes: a
			// last-block flag, the byte offset, and the byte count.
			if (cmd.datafile != null)
			{
				byte[] newParams = null;
				// When the file is already fully read, the command ends without sending an empty
				// block.
				if (cmd.datafile.Position >= cmd.datafile.Length)
				{
					cmd.status = Command.ResponseStatus.Success;
					cmd.datafile.Close();
					cmd.datafile = null;
				}
				else
				{
					newParams = new Byte[4096 + 12];

					int lastBlockFlag = 0;
					// The data goes in after the 12 bytes reserved for the three header values
					// written below.
					int loc = 1 * 12;

					Int32 numBytesRead = cmd.datafile.Read(newParams, loc, 4096);

					if (numBytesRead == 0)
					{
						cmd.status = Command.ResponseStatus.Success;
						cmd.datafile.Close();
						cmd.datafile = null;
					}
					else
					{
						if ((cmd.datafile.Position == cmd.datafile.Length))
						{
							lastBlockFlag = 1;
						}
						if (numBytesRead < 4096)
						{
							// A short read is trimmed to fit. Example: 1000 bytes read gives a
							// 1012-byte parameter array.
							byte[] newParamsNoEmpties = new Byte[numBytesRead + 12];
							Array.Copy(newParams, loc, newParamsNoEmpties, loc, numBytesRead);
							newParams = newParamsNoEmpties;
							lastBlockFlag = 1;
						}

						loc = 0;
						Command.AddParameter(ref newParams, ref loc, lastBlockFlag);
						// This is the offset before this block is added, which is where the block
						// starts in the file.
						Command.AddParameter(ref newParams, ref loc, cmd.processedSizeBytes);
						Command.AddParameter(ref newParams, ref loc, numBytesRead);
						cmd.cmdParam = newParams;

						cmd.processedSizeBytes += numBytesRead;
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
			if (cmd.datafile != null) cmd.datafile.Close();
		}
	}
}
