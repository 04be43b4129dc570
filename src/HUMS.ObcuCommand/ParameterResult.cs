/*
 * Turns a parameter sensor response into one CSV row per call in a file named after the command
 * timestamp, and reports each value through the progress reporter. Open decides whether the file
 * is new, and only a new file gets a header row built by WriteParameterHeaderLine from the same
 * response. ProcessResponse and the header writer walk the buffer in the same way: a 2-byte count,
 * then for each parameter an ASCII id in angle brackets, a value (a 4-byte float for SPU and NCU
 * devices, otherwise an 8-byte double) and a 4-byte raw word. ParameterNameForId maps each id to a
 * label, and ids 65 and 66 are decoded as time and date.
 */
using HUMS.Configuration;
using HUMS.Common;
using HUMS.AppConfiguration;
using HUMS.ErrorLog;
using System.IO;
using System;
using System.Text;

namespace HUMS.ObcuCommand
{
    public class ParameterResult : IResponseProcessor
    {
        private string filename;
        /// <summary>
        /// Set by Open, and true only when the CSV file did not exist yet, so the header row is
        /// written once per file.
        /// </summary>
        private bool writeHeader;
        /// <summary>
        /// Ids from 1 to 64 are treated as ordinary parameters, and ParameterNameForId handles 65
        /// and 66 separately.
        /// </summary>
        private const int minPID = 1;
        private const int maxPID = 64;
        private StreamWriter rawStreamWriter = null;
        private string dataFilePath = Config.DataFilePath;

        //  code Generated from Column C lables in RAWDATAFORMAT.xlsx
        private string[] parameterNames = {
                                  "None",
                                  "Latitude",
                                  "Longitude",
                                  "Altitude",
                                  "Ground Speed",
                                  "Altitude Rate",
                                  "Heading",
                                  "Pitch",
                                  "Roll",
                                  "Pitch Rate",
                                  "Roll Rate",
                                  "Yaw Rate",
                                  "Acceleration X",
                                  "Acceleration Y",
                                  "Acceleration Z",
                                  "Wander",
                                  "Barometric Pressure",
                                  "Air Temperature",
                                  "Normalized Acceleration",
                                  "N1",
                                  "N2",
                                  "Main Rotor Speed",
                                  "Torque",
                                  "Turbine Output Temperature",
                                  "Indicated Airspeed",
                                  "Transmission Oil Temperature",
                                  "Density Altitude",
                                  "Gps Latitude",
                                  "Gps Longitude",
                                  "Gps Altitude",
                                  "Gps Ground Speed",
                                  "MR Speed Roc",
                                  "Radar Altitude",
                                  "Engine 2 N1",
                                  "Engine 2 N2",
                                  "Engine 2 Torque",
                                  "Engine 2 TOT",
                                  "Max N2",
                                  "XMSN Torque",
                                  "Torque Split",
                                  "Wind Speed",
                                  "WindDirection",
                                  "PropSpin"
                                        };

        private CommandProgressReporter _progress = null;
        private SelectedDeviceHandler _AutoSetIDHandler;
        HUMS_ErrorLog log = new HUMS_ErrorLog();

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

        private void ReportProgress(string msg)
        {
            if (_progress != null) _progress.ReportProgress(msg);
        }

        public override void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            if (cmd.status == Command.ResponseStatus.Success)
            {
                int p = 0,
                    valueStart = 0;
                byte[] tempPidName = new byte[16];
                string tempPidS = string.Empty,
                       paramName = string.Empty;
                float tempPidF32 = 0;
                double tempPidF64 = 0;
                int rawValue = 0,
                    pid = 0;

                // Platform and configuration revision are reported before the parameters are
                // parsed.
                string msg = "Platform: " + ObcuDeviceConfiguration.AssemblyName + "\n";
                msg += ("Configuration Revision: " + ObcuDeviceConfiguration.AssemblyVersion + "\n\n");
                ReportProgress(msg);

                Open(ref cts);

                // The header is built from the same response before the value row, so its columns
                // follow this response's parameter order.
                if (writeHeader)
                {
                    WriteParameterHeaderLine(cmd.response, cmd.devId);
                }

                // The parameter count is read only to skip its 2 bytes, and the loop runs until
                // the buffer ends instead.
                short numPids = (short)Command.ExtractUInt16Integer(cmd.response, p);
                p += 2; // skip past num pids

                while (p < cmd.response.Length)
                {
                    // Bytes are consumed one at a time until a '<' starts an id, and any byte that
                    // is not '<' is skipped.
                    if (cmd.response[p++] == '<')
                    {
                        valueStart = p;
                        while (p < cmd.response.Length && cmd.response[p] != '>')
                        {
                            p++;
                        }
                        int name_length = p - valueStart;
                        // The walk stops when no '>' is found before the end of the buffer or when
                        // the id is longer than the 16-byte buffer, so a truncated response still
                        // ends with a complete row.
                        if (p >= cmd.response.Length || name_length > tempPidName.Length)
                        {
                            break;
                        }

                        Array.Clear(tempPidName, 0, 16);
                        Array.Copy(cmd.response, valueStart, tempPidName, 0, name_length);
                        tempPidS = System.Text.Encoding.ASCII.GetString(tempPidName, 0, name_length);
                        // Steps past the '>' so that p points at the value.
                        p++;

                        OBCU_DeviceType obcuDeviceType = ObcuDeviceConfiguration.DeviceType(cmd.devId);
                        // SPU and NCU devices send a 4-byte single that is widened to double, and
                        // every other device type sends an 8-byte double, which changes each
                        // record's length by 4 bytes.
                        if (obcuDeviceType == OBCU_DeviceType.SPU || obcuDeviceType == OBCU_DeviceType.NCU)
                        {
                            tempPidF32 = Command.ExtractSingle(cmd.response, p);
                            p += 4;

                            tempPidF64 = tempPidF32;
                        }
                        else
                        {
                            tempPidF64 = Command.ExtractDouble(cmd.response, p);
                            p += 8;
                        }

                        rawValue = Command.ExtractInteger(cmd.response, p);
                        p += 4;

                        // int.Parse throws on an id that is not numeric, and this loop does not
                        // catch that exception.
                        pid = ParameterNameForId(tempPidS, out paramName);

                        // Ids 65 and 66 carry packed time and date in the raw word, and the value
                        // written for them is the decoded text in place of the float.
                        if (pid == 65)
                        {
                            string hour, min, sec;
                            ExtractTime(rawValue, out hour, out min, out sec);
                            ReportProgress(string.Format("UTC Time: {0}:{1}:{2}\n", hour, min, sec));
                            rawStreamWriter.Write(string.Format("{0}:{1}:{2},0x{3:x8},", hour, min, sec, rawValue));
                        }
                        else if (pid == 66)
                        {
                            string year, month, day;
                            ExtractDate(rawValue, out year, out month, out day);
                            ReportProgress(string.Format("UTC Date: {0}/{1}/{2}\n", month, day, year));
                            rawStreamWriter.Write(string.Format("{0}/{1}/{2},0x{3:x8},", month, day, year, rawValue));
                        }
                        else if (pid >= minPID && pid <= maxPID)
                        {
                            ReportProgress(string.Format("Param : {0}({1}), Value : {2}, Raw : 0x{3:x8}\n", paramName, pid, tempPidF64, rawValue));
                            // Each parameter fills two CSV cells, the value and the raw word in
                            // eight-digit hex, which matches the two cells the header writes for
                            // it.
                            rawStreamWriter.Write(string.Format("{0},0x{1:x8},", tempPidF64, rawValue));
                        }
                        else
                        {
                            ReportProgress(string.Format("Param : {0}({1}), Value : {2}, Raw : 0x{3:x8}\n", paramName, pid, tempPidF64, rawValue));
                            rawStreamWriter.Write(string.Format("{0},0x{1:x8},", tempPidF64, rawValue));
                        }
                    }
                    else
                    {
                        // skip over all the <pid> tags; we don't need them for comma seperated data
                    }
                }
                // Ends the row, so each processed response adds exactly one data line to the file.
                rawStreamWriter.WriteLine();

                // The writer is closed after every response, and Open reopens it in append mode
                // for the next one.
                Close();
                cmd.status = Command.ResponseStatus.Success;
            }
        }

        private void WriteParameterHeaderLine(byte[] response, ushort devId)
        {
            int p = 0,
                valueStart = 0;
            byte[] tempPidName = new byte[16];
            string tempPidS = string.Empty,
                   paramName = string.Empty;
            int pid = 0;

            short numPids = (short)Command.ExtractUInt16Integer(response, p);
            p += 2; // skip past num PIDs in response

            // Uses the same walk as ProcessResponse but only reads the ids, and the try block
            // catches an exception per id so that one bad id does not stop the header.
            while (p < response.Length)
            {
                try
                {
                    if (response[p++] == '<')
                    {
                        valueStart = p;
                        while (p < response.Length && response[p] != '>')
                        {
                            p++;
                        }
                        int name_length = p - valueStart;
                        if (p >= response.Length || name_length > tempPidName.Length)
                        {
                            break;
                        }

                        Array.Clear(tempPidName, 0, 16);
                        Array.Copy(response, valueStart, tempPidName, 0, name_length);
                        tempPidS = System.Text.Encoding.ASCII.GetString(tempPidName, 0, name_length);

                        // skip the '>', the value (single or double) and the raw value
                        OBCU_DeviceType obcuDeviceType = ObcuDeviceConfiguration.DeviceType(devId);
                        // Skips the '>' and then the value and raw word, which is 9 bytes for SPU
                        // and NCU and 13 bytes for other devices.
                        p += (obcuDeviceType == OBCU_DeviceType.SPU || obcuDeviceType == OBCU_DeviceType.NCU) ? 1 + 4 + 4 : 1 + 8 + 4;

                        pid = ParameterNameForId(tempPidS, out paramName);

                        if (pid == 65)
                        {
                            rawStreamWriter.Write("UTC Time(65),,");
                        }
                        else if (pid == 66)
                        {
                            rawStreamWriter.Write("UTC Date(66),,");
                        }
                        else if (pid >= minPID && pid <= maxPID)
                        {
                            // Known ids are labelled as name(id), so id "22" gives "Torque(22)",
                            // and the extra comma leaves an empty header cell above the raw
                            // column.
                            rawStreamWriter.Write(string.Format("{0}({1}),,", paramName, tempPidS));
                        }
                        else
                        {
                            // Ids outside 1 to 66 are labelled with the id text alone.
                            rawStreamWriter.Write(string.Format("{0},,", tempPidS));
                        }
                    }
                    else
                    {
                        // skip over all the <pida> tags; we don't need them for comma seperated data
                    }
                }
                catch (Exception exc)
                {
                    log.LogMessage(exc, "Exception in Command Processing.");
                }
            }

            rawStreamWriter.WriteLine();
        }

        /// <summary>
        /// Returns the parsed id and gives its label through pname, which stays empty for ids
        /// outside 1 to 66.
        /// </summary>
        private int ParameterNameForId(string id, out string pname)
        {
            pname = string.Empty;
            int idAsInteger = int.Parse(id);

            if (idAsInteger >= minPID && idAsInteger <= maxPID)
            {
                if (idAsInteger < parameterNames.Length)
                {
                    pname = parameterNames[idAsInteger];
                }
                else
                {
                    pname = id;
                }
            }
            else if (idAsInteger == 65)
            {
                pname = "Time";
            }
            else if (idAsInteger == 66)
            {
                pname = "Date";
            }

            return idAsInteger;
        }

        /// <summary>
        /// The raw word holds hour in bits 16 to 23, minute in bits 8 to 15 and second in bits 0 to
        /// 7, so 0x000C1E2D gives 12, 30 and 45, and the top byte is ignored.
        /// </summary>
        private void ExtractTime(int rawValue, out string hour, out string min, out string sec)
        {
            int intHr = (rawValue & 0xff0000) >> 16,
                intMin = (rawValue & 0x00ff00) >> 8,
                intSec = (rawValue & 0x0000ff);

            hour = intHr.ToString();
            min = intMin.ToString();
            sec = intSec.ToString();
        }
        /// <summary>
        /// Uses the same byte layout as ExtractTime with year, month and day, so the year is
        /// whatever one byte holds and is not widened to four digits.
        /// </summary>
        private void ExtractDate(int rawValue, out string year, out string month, out string day)
        {
            int intYear = (rawValue & 0xff0000) >> 16,
                intMonth = (rawValue & 0x00ff00) >> 8,
                intDay = (rawValue & 0x0000ff);

            year = intYear.ToString();
            month = intMonth.ToString();
            day = intDay.ToString();
        }
        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {

        }

        /// <summary>
        /// Builds the name from the command timestamp, so every response handled with the same
        /// timestamp appends to one file, and only a new file is flagged for a header.
        /// </summary>
        public void Open(ref CommandThreadState cts)
        {
            StringBuilder filename = new StringBuilder(256);

            Directory.CreateDirectory(dataFilePath);
            filename.Append(dataFilePath);
            filename.Append("ParameterSensorOutput_");
            filename.Append(StringUtilities.MakeUTCTimeString(cts.timestamp));
            filename.Append(".csv");
            this.filename = filename.ToString();
            if (File.Exists(this.filename))
            {
                rawStreamWriter = new StreamWriter(this.filename, true, Encoding.UTF8);
                writeHeader = false;
            }
            else
            {
                rawStreamWriter = new StreamWriter(this.filename, false, Encoding.UTF8);
                writeHeader = true;
            }
        }

        /// <summary>
        /// Sets the writer to null after closing it, so only the next Open can write again.
        /// </summary>
        public void Close()
        {
            rawStreamWriter.Flush();
            rawStreamWriter.Close();
            rawStreamWriter = null;
        }
    }
}
