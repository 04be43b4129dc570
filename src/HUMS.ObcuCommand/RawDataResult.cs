/*
 * Saves raw sensor data that arrives in blocks into one XML file per device, timestamp and
 * calibration mode. Each successful response carries a 2-byte more-flag, a 4-byte sample rate and
 * a payload from offset 6, which is written as text floats or as base64. While the flag is zero
 * the file is closed without its closing tags and the command is rewritten to ask for the next
 * block, and a later Open with the same name appends to the file. A nonzero flag writes the
 * closing tags and reports the file name, and Cleanup does the same if an upload is cut off.
 */
using HUMS.ErrorLog;
using HUMS.Common;
using System;
using System.Text;
using System.IO;
using HUMS.Configuration;
using HUMS.AppConfiguration;

namespace HUMS.ObcuCommand
{
    public class RawDataResult : IResponseProcessor
    {
        private string filename;
        /// <summary>
        /// Static and so shared by all instances, these hold the most recent calibration file names
        /// for the up and down positions and stay null until a name for that position is built.
        /// </summary>
        static string filename_up;
        static string filename_down;
        private HUMS_ErrorLog log = new HUMS_ErrorLog();
        private StreamWriter rawStreamWriter = null;
        private string dataFilePath = Config.DataFilePath;
        private CommandProgressReporter _progress;
        private SelectedDeviceHandler _AutoSetIDHandler;

        public override CommandProgressReporter Progress
        {
            get
            {
                return _progress;
            }

            set
            {
                _progress = value;
            }
        }
        public override SelectedDeviceHandler AutoSetIDHandler
        {
            get
            {
                return _AutoSetIDHandler;
            }

            set
            {
                _AutoSetIDHandler = value;
            }
        }

        private void ReportProgress(string msg)
        {
            if (_progress != null) _progress.ReportProgress(msg);
        }
        public override void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            ushort moreFlag = 0;
            float sampleRate = 0.0f;
            int transferLength = 0;

            if (cmd.status == Command.ResponseStatus.Success)
            {
                moreFlag = Command.ExtractUInt16Integer(cmd.response, 0);
                sampleRate = Command.ExtractSingle(cmd.response, 2);
                // Everything after the 6-byte block header is payload, so a 4098-byte response
                // carries 4092 bytes.
                transferLength = cmd.response.Length - 6;
                Open(cmd.devId, cts.timestamp, cmd.writeFormat, sampleRate, cmd.calibrationMode);
                // Format 1 writes one float per line, and any other value is treated as binary and
                // saved as base64.
                if (cmd.writeFormat == 1)
                {
                    int p = 6;
                    // Reads 4-byte floats from offset 6, assuming the payload length is a multiple
                    // of 4.
                    for (; p < cmd.response.Length; p += 4)
                    {
                        AddFloatValue(Command.ExtractSingle(cmd.response, p));
                    }

                }
                else
                {
                    // binary format
                    byte[] binaryValue = new byte[transferLength];
                    Array.Copy(cmd.response, 6, binaryValue, 0, transferLength);
                    AddBinaryValue(binaryValue);
 
                }
                // The running total of bytes received becomes the offset sent in the next block
                // request.
                cmd.processedSizeBytes += transferLength;
                // A flag of 0 means more data is waiting on the device.
                if( moreFlag == 0)
                {
                    // request the next block
                    Close(false);
                    // Rewrites the command parameters from offset 2 with the next offset and a
                    // block size of 4092, then marks the command Busy and increases retryCount
                    // rather than finishing it.
                    int p = 2;
                    Command.AddParameter(ref cmd.cmdParam, ref p, cmd.processedSizeBytes);
                    Command.AddParameter(ref cmd.cmdParam, ref p, 4092);
                    cmd.status = Command.ResponseStatus.Busy;
                    cmd.retryCount++;
                }
                else
                {
                    // all done - close files
                    string fn = Close(true);
                    cmd.status = Command.ResponseStatus.Success;
                    ReportProgress(log.LogMessage(null, "Result file: '{0}'.", fn));
                }
            }
        }

        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            // If shutting down in the middle of upload, close raw data file.
            if (rawStreamWriter != null)
            {
                // Writing the closing tags here keeps a file left by an interrupted upload well
                // formed.
                Close(true);
            }
        }

        public void Open(ushort deviceId, DateTime timestamp, int format, float sampleRate, ushort CalMode)
        {
            StringBuilder s = new StringBuilder(256);

            filename = BuildRawDataFileName(deviceId, timestamp, CalMode);
            Directory.CreateDirectory(dataFilePath);

            // if file exists, then append
            if (File.Exists(filename))
            {
                rawStreamWriter = new StreamWriter(filename, true, Encoding.UTF8);
            }
            else
            {
                rawStreamWriter = new StreamWriter(filename, false, Encoding.UTF8);
                s.AppendLine(CommonStrings.XmlHeaderTag);
                s.AppendLine("<humsraw>");

                IdentResult.WriteStdIdent(ref s);

                s.Append("<devid>");
                s.Append(deviceId);
                s.AppendLine("</devid>");
                s.Append("<time>");
                s.Append(StringUtilities.MakeUTCTimeString(timestamp));
                s.AppendLine("</time>");
                // The device configuration text for this device is written into the header as
                // returned.
                s.AppendLine(ObcuDeviceConfiguration.DeviceConfig(deviceId, 0));


                s.Append("<sr>");
                s.Append(sampleRate);
                s.AppendLine("</sr>");
                if (format == 1)
                {
                    // The text tag ends with a line break so that the floats start on their own
                    // lines, while the base64 tag does not, so the encoded text follows it
                    // directly.
                    s.AppendLine("<data fmt='text' swap='0'>");
                }
                else
                {
                    // must be base64
                    s.Append("<data fmt='base64' swap='1'>");
                }
                rawStreamWriter.Write(s.ToString());
            }
      }

        /// <summary>
        /// Returns the file name from the last Open, even when only a block is being closed.
        /// </summary>
        public string Close(bool final)
        {
            StringBuilder s = new StringBuilder(32);

            if (final)
            {
                s.AppendLine("</data>");
                s.Append("</humsraw>");
                rawStreamWriter.Write(s.ToString());
            }
            rawStreamWriter.Flush();
            rawStreamWriter.Close();
            rawStreamWriter = null;
            return filename;
        }

        public void AddFloatValue(float rawValue)
        {
            rawStreamWriter.WriteLine(rawValue);
        }

        public void AddBinaryValue(byte[] rawValue)
        {
            // Each block is encoded separately and the strings are written one after another
            // without separators.
            string base64Value = Convert.ToBase64String(rawValue);
            rawStreamWriter.Write(base64Value);
        }

        /// <summary>
        /// A nonzero calibration mode gives a hssu_CAL name with Pos_UP_ for mode 1 or Pos_DOWN_
        /// for mode 2 and no site name, and mode 0 gives the site-named raw data file.
        /// </summary>
        private string BuildRawDataFileName(uint deviceId, DateTime timestamp, ushort CalMode)
        {
            StringBuilder b = new StringBuilder();

            if (CalMode != 0)
            {
                b.Append(dataFilePath);
                b.Append("hssu_CAL");
                b.Append("_");
                if (CalMode == 1)
                {
                    b.Append("Pos_UP_");
                }

                else if (CalMode == 2)
                {
                    b.Append("Pos_DOWN_");

                }
                b.Append(CommonStrings.RawFilePrefix);
                b.Append("_dev");
                b.Append(deviceId);
                b.Append("-");
                b.Append(StringUtilities.MakeUTCTimeString(timestamp));
                b.Append(".xml");
                // Only modes 1 and 2 record their name in the static fields, and any other nonzero
                // mode builds a name without a position part and without recording it.
                if (CalMode == 1)
                {
                    filename_up = string.Copy(b.ToString());
                }
                else if (CalMode == 2)
                {
                    filename_down = string.Copy(b.ToString());
                }
            }
            else
            {
                b.Append(dataFilePath);
                b.Append(ObcuIdentityConfiguration.FileFriendlyName);
                b.Append("_");
                b.Append(CommonStrings.RawFilePrefix);
                b.Append("_dev");
                b.Append(deviceId);
                b.Append("-");
                b.Append(StringUtilities.MakeUTCTimeString(timestamp));
                b.Append(".xml");

            }
            return b.ToString();
        }
        /// <summary>
        /// Returns null until an up-position calibration name has been built in this process.
        /// </summary>
        public static string GetCreatedHSSUpFileName()
        {
            return filename_up;
        }
        public static string GetCreatedHSSDownFileName()
        {
            return filename_down;
        }


        }
}
