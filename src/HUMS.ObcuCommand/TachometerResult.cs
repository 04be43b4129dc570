using System;
using System.Globalization;
using System.IO;
using System.Text;
using HUMS.Common;
using HUMS.ObcuEvents;
using HUMS.ObcuCommunication;
using HUMS.ErrorLog;
using HUMS.Configuration;
using HUMS.AppConfiguration;

namespace HUMS.ObcuCommand
{
	/// <summary>
	/// Provides methods for processing Tachometer responses.
	/// </summary>
	public class TachometerResult : IResponseProcessor
	{
		HUMS_ErrorLog log = new HUMS_ErrorLog();
		/// <summary>
		/// Captured once, when the instance is built. Later changes to Config.DataFilePath do not
		/// move this instance's files.
		/// </summary>
		private string dataFilePath = Config.DataFilePath;
		private StreamWriter tachStreamWriter = null;
		private string filename;
		/// <summary>
		/// A null buffer means binary accumulation is off. It is created only when metadata arrives
		/// with StoreData on and writeFormat 0; AddBinaryValue drops bytes that arrive before that.
		/// </summary>
		private byte[] rawData = null;
		/// <summary>
		/// Number of valid bytes in rawData. The array can be longer than this after it grows.
		/// </summary>
		private int rawPosition = 0;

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
		/// When false, Open, Close and the Add methods touch no file. Responses are still parsed
		/// and statuses still set.
		/// </summary>
		private bool _store;
		public bool StoreData
		{
			get { return _store; }
			set	{ _store = value; }
		}

		/// <summary>
		/// Passed into the device configuration block of a new file's header, so it must be set
		/// before the first Open for that file.
		/// </summary>
		private UInt16 _regimeFlags = 0;
		public UInt16 RegimeFlags { get => _regimeFlags; set => _regimeFlags = value; }

		/// <summary>
		/// Processes a Tachometer response.
		/// </summary>
		/// <param name="cts">The CommandThreadState reference.</param>
		/// <param name="cmd">The CmdProcCommand reference.</param>
		override public void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
		{
			// UnknownResponseCode is turned into Success, so the Busy check below returns and
			// nothing is parsed or written.
			if (cmd.status == Command.ResponseStatus.UnknownResponseCode)
				cmd.status = Command.ResponseStatus.Success;

			if (cmd.status != Command.ResponseStatus.Busy)
			{
				return;
			}

			// Opens the file, or reopens it for append, on every response. Every branch below
			// closes it again, so no writer stays open between calls.
			Open(cmd.devId, cts.timestamp, cmd.writeFormat);

			if ((cmd.command == HUMS_Command_Code.HUMSCMD_GET_TACH_METADATA) ||
				(cmd.command == HUMS_Command_Code.HUMSCMD_GET_TACH_METADATA_WITH_FLAGS))
			{
				// Metadata layout: flags at 0 (2 bytes), rpm float at 2, stdev float at 6, ppr at
				// 10, zero-crossing count at 14. That is 18 bytes in all.
				UInt16 flags = Command.ExtractUInt16Integer (cmd.response, 0);
				float rpm = Command.ExtractSingle (cmd.response, 2);
				float rpmStdev = Command.ExtractSingle (cmd.response, 6);
				UInt32 ppr = Command.ExtractUInt32Integer (cmd.response, 10);
				UInt32 zcCount = Command.ExtractUInt32Integer (cmd.response, 14);

				// Starts an empty binary buffer for this run. Growth then follows the chunks: 400
				// bytes gives an array of 400, the next 400 gives 800, and a third gives 1600.
				if ((_store == true) && (cmd.writeFormat == 0))
                {
					rawData = new byte[0];
					rawPosition = 0;
                }

				// Metadata is written before the flags are checked, so a failed run still records
				// its flags and values in the file.
				AddMetadata(flags, rpm, rpmStdev, ppr, zcCount);

				// Bit 15 marks an error. Only the lowest set bit among bits 0 to 4 is reported,
				// and if none of them is set an empty message is logged.
				if ((flags & 0x8000) > 0)
				{
					if ((flags & 0x0001) > 0)
						ReportProgress (log.LogMessage (null, "The Tachometer RPM is too slow to perform analysis."));
					else if ((flags & 0x0002) > 0)
						ReportProgress (log.LogMessage (null, "The Tachometer Data is not valid."));
					else if ((flags & 0x0004) > 0)
						ReportProgress (log.LogMessage (null, "The Tachometer calculation of Statistics failed."));
					else if ((flags & 0x0008) > 0)
						ReportProgress (log.LogMessage (null, "The Tachometer calculation of Jitter failed."));
					else if ((flags & 0x0010) > 0)
						ReportProgress (log.LogMessage (null, "The Tachometer calculated STD is over limit."));
					else
						ReportProgress (log.LogMessage (null, ""));
						
					// Fail with retryCount reset. The final Close writes the closing tags, so the
					// file is still complete XML.
					cmd.retryCount = 0;
					cmd.status = Command.ResponseStatus.Fail;
					Close (true, cmd.writeFormat);
				} 
				// Do not abort for warnings only, since all indication except for the RPM speed is really helpful
				else if ((flags & 0x0001) > 0)
				{
					ReportProgress (log.LogMessage (null, "The Tachometer RPM is too slow to perform analysis."));
					cmd.retryCount = 0;
					cmd.status = Command.ResponseStatus.Fail;
					Close (true, cmd.writeFormat);
				}
				else	// This is a warning issue, accumulate results
				{
					// A non-final close leaves the <zc> element open, so the zero-crossing chunks
					// that follow are appended inside it.
					Close (false, cmd.writeFormat);
				}
			}else
			{
				// A first field of 0 asks for another chunk; any other value ends the transfer.
				// The default of 1 makes an empty response finish the file.
				UInt32 moreFlag = 1;
				int newByteCnt = 0;
				if(cmd.response.Length > 0)
				{
					// Chunk layout: a 2-byte flag, a 4-byte sequence number and a 4-byte gap
					// count, then the payload from offset 10.
					moreFlag = Command.ExtractUInt16Integer(cmd.response, 0);
					uint seqNumber = Command.ExtractUInt32Integer(cmd.response, 2);
					uint gapCount = Command.ExtractUInt32Integer(cmd.response, 6);

                    newByteCnt = cmd.response.Length - 10;
					if (cmd.writeFormat == 0)
					{
						// Binary format copies the payload as is into the buffer. It is
						// base64-encoded only at the final Close.
						byte[] rawValues = new byte[newByteCnt];
						Array.Copy(cmd.response, 10, rawValues, 0, newByteCnt);
						AddBinaryValue(rawValues);
					}
					else
					{
						// Text format reads the payload as 4-byte floats and writes one value per
						// line.
						for (int i = 10; i < cmd.response.Length; i += 4)
						{
							float zcValue = Command.ExtractSingle(cmd.response, i);
							AddZcValue(zcValue);
						}
					}
				}
				// The running byte total is sent as the offset of the next request, so the device
				// continues after the data already received. For example, three chunks of 1190
				// bytes give an offset of 3570.
				cmd.processedSizeBytes += newByteCnt;
				
				if(moreFlag == 0)
				{
					Close(false, cmd.writeFormat);
					
					// send new command to get more data...
					int loc = 0;
					Command.AddParameter(ref cmd.cmdParam, ref loc, cmd.processedSizeBytes);
					Command.AddParameter(ref cmd.cmdParam, ref loc, 1200);
					// Busy keeps the command active so the next chunk comes back here. retryCount
					// grows by one for each chunk requested.
					cmd.status = Command.ResponseStatus.Busy;
					cmd.retryCount++;
				}else
				{
					// The final close writes the accumulated base64 (binary format) and the
					// closing tags. The returned name is reported only when storing.
					string fName = Close(true, cmd.writeFormat);

					cmd.status = Command.ResponseStatus.Success;
					if (_store)
					{
						ReportProgress( log.LogMessage( null, "Result file: '{0}'.", fName ) );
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
			// Runs only when a writer is still open, for example after an exception between Open
			// and Close. It finishes the file with its closing tags.
			if (tachStreamWriter != null)
			{
				Close(true, cmd.writeFormat);
			}
		}

		/// <summary>
		/// Opens the HUMSTACH file and writes an XML header and an XML open tag for 
		/// the file and results.
		/// </summary>
		/// <param name="deviceId">The device identifier.</param>
		/// <param name="timestamp">A date/time object representing file timestamp.</param>
		public void Open(UInt16 deviceId, DateTime timestamp, short writeFormat)
		{
			// With storing off, nothing happens here, and filename keeps whatever value it had
			// before.
			if (_store == true)
			{
				StringBuilder buf = new StringBuilder(256);
				filename = BuildTachDataFileName(deviceId, timestamp);

				// The name depends only on device id and timestamp, so later chunks of the same
				// run append to one document and skip the header.
				if (File.Exists(filename))
				{
					// file already exists, open for append
					tachStreamWriter = new StreamWriter(filename, true, Encoding.UTF8);
				}
				else
				{
					// make sure the path exists
					Directory.CreateDirectory(dataFilePath);
					tachStreamWriter = new StreamWriter(filename, false, Encoding.UTF8);
					buf.AppendLine(CommonStrings.XmlHeaderTag);
					buf.AppendLine("<humstach>");
					IdentResult.WriteStdIdent(ref buf);
					buf.Append("<devid>");
					buf.Append(deviceId);
					buf.AppendLine("</devid>");
					buf.Append("<time>");
					buf.Append(StringUtilities.MakeUTCTimeString(timestamp));
					buf.AppendLine("</time>");
                    buf.AppendLine(ObcuDeviceConfiguration.DeviceConfig(deviceId, _regimeFlags));
                    // The data attribute tells readers how to decode the content: base64 with
                    // swap='1' for binary, plain text with swap='0' otherwise.
                    if (writeFormat == 0)
						buf.AppendLine("<data fmt='base64' swap='1'>");
					else
						buf.AppendLine("<data fmt='text' swap='0'>");

					tachStreamWriter.Write(buf.ToString());
				}
			}		
		}

		/// <summary>
		/// Closes the HUMSTACH file and write an XML closing tag for the file and results.
		/// </summary>

		public string Close(bool final, short writeFormat)
		{
			if (_store == true)
			{
				StringBuilder buf = new StringBuilder(32);

				// Only a final close writes the base64 block and the closing tags. A non-final
				// close just flushes and closes, so the next Open appends.
				if (final == true)
				{
					if (writeFormat == 0)
					{
						if (rawData != null)
						{
							// Only the first rawPosition bytes are encoded. The spare capacity
							// left by doubling is never written.
							string base64String = Convert.ToBase64String(rawData, 0, rawPosition);
							tachStreamWriter.Write(base64String);
						}
					}
					// Closes the <zc> element opened by AddMetadata. Metadata must have been
					// written to this file for the XML to balance.
					buf.AppendLine("</zc>");
					buf.AppendLine("</data>");
					buf.Append("</humstach>");
					tachStreamWriter.Write(buf.ToString());
				}

				// Flushed and closed on both paths, and the field is cleared, which is what
				// Cleanup checks.
				tachStreamWriter.Flush();
				tachStreamWriter.Close();
				tachStreamWriter = null;
			}

			return filename;
		}

		/// <summary>
		/// Adds driver meta data values to the end of the HUMSTACH file.
		/// </summary>
		/// <param name="flags">Flags</param>
		/// <param name="rpm">Rotations per minute</param>
		/// <param name="rpmStdev">Standard deviation of RPM</param>
		/// <param name="ppr">Points per revolution</param>
		/// <param name="zcCount">zero crossing count</param>
		public void AddMetadata(UInt16 flags, float rpm, float rpmStdev, UInt32 ppr, UInt32 zcCount)
		{
			if (_store == true)
			{
				// InvariantCulture keeps '.' as the decimal separator on every locale. The
				// trailing <zc> opens the element that the data lines go into.
				tachStreamWriter.WriteLine(string.Format(CultureInfo.InvariantCulture, "<meta flags='{0}' rpm='{1}' rpmstd='{2}' ppr='{3}' zcount='{4}'/><zc>",
						flags, rpm, rpmStdev, ppr, zcCount));
			}
		}
		/// <summary>
		/// Adds zero crossing data to the end of the HUMSTACH file.
		/// </summary>
		/// <param name="zcValue">Zero crossing value.</param>
		public void AddZcValue(float zcValue)
		{
			if (_store == true)
			{
				// Invariant formatting here too, so the text values can be parsed back on any
				// locale.
				tachStreamWriter.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}",
						zcValue));
			}
		}
		/// <summary>
		/// Appends binary zero crossing data to the buffer written to the HUMSTACH file.
		/// </summary>
		/// <param name="rawValue">Raw zero crossing bytes.</param>
		public void AddBinaryValue(byte[] rawValue)
		{
			if (_store == true)
			{
                // A null buffer means no metadata started this run, and the bytes are dropped
                // without notice.
                if (rawData != null)
                {
                    int rawValueSize = rawValue.Length;
                    // Grows only when the chunk does not fit in the spare capacity.
                    if (rawValueSize > rawData.Length - rawPosition)
                    {
                        long needed = (long)rawPosition + rawValueSize;
                        // Doubling keeps the number of copies low; needed wins when the chunk is
                        // larger than the current size. For example, capacity 1000, position 900
                        // and a chunk of 300 give needed 1200 and a new size of 2000.
                        long newSize = Math.Max((long)rawData.Length * 2, needed);
                        // The sum is taken in long so it cannot overflow, and the size is clamped
                        // to int.MaxValue before the resize.
                        Array.Resize(ref rawData, (int)Math.Min(newSize, int.MaxValue));
                    }
                    Array.Copy(rawValue, 0, rawData, rawPosition, rawValueSize);
                    rawPosition = rawPosition + rawValueSize;
                }
            }
		}

		/// <summary>
		/// Returns a file name using the specified device identifier, date and the tachometer file prefix.
		/// </summary>
		/// <param name="deviceId">The device identifier.</param>
		/// <param name="timestamp">A date/time object representing file timestamp.</param>
		/// <returns>A tachometer data file name.</returns>
		private string BuildTachDataFileName(UInt32 deviceId, DateTime timestamp)
		{
			// The result is path + FileFriendlyName + "_" + prefix + "_dev" + id + "-" + UTC time
			// + ".xml". dataFilePath is joined directly, so it must end with a separator.
			StringBuilder buf = new StringBuilder();

			buf.Append(dataFilePath);
			buf.Append(HUMS.Configuration.ObcuIdentityConfiguration.FileFriendlyName);
			buf.Append("_");
			buf.Append(HUMS.Common.CommonStrings.TachFilePrefix);
			buf.Append("_dev");
			buf.Append(deviceId);
			buf.Append("-");
			buf.Append(StringUtilities.MakeUTCTimeString(timestamp));
			buf.Append(".xml");

			return buf.ToString();
		}
	}
}
