/*
 * Parses a successful analysis response into components and appends them as XML entries to one
 * analysis file per channel and timestamp. ProcessResponse walks the response buffer, opens the
 * file on the first component, and builds each entry in the anrString buffer through the
 * Open/Close entry and component helpers. The buffered text reaches the file only when Close runs
 * after the last component. Byte 0 of the response decides whether the command is finished or
 * marked Busy so it is retried.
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
    public class ImpactResult : IResponseProcessor
    {
        HUMS_ErrorLog log = new HUMS_ErrorLog();

        private string dataFilePath = Config.DataFilePath;
        // Write collected valid data to file.  Multiple entries for each Component in base CIs
        StringBuilder anrString = new StringBuilder(0x1000);
        /// <summary>
        /// Set only when an existing file is reopened, and the writer created over it is the stream
        /// that later output goes through.
        /// </summary>
        FileStream cifile = null;
        StreamWriter anrStreamWriter = null;
        private CommandProgressReporter _progress = null;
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
            if (cmd.status == Command.ResponseStatus.Success)
            {
                // parse response, determining other parameters
                int componentCount = 0;

                // Parsing starts at offset 1 because byte 0 is the completion flag tested at the
                // end of this method.
                int p = 1;
                string devName = string.Empty;
                uint dataValid = 0;
                while (p < cmd.response.Length)
                {
                    devName = Command.ExtractToken(cmd.response, ref p, cmd.response.Length);
                    // An empty token ends the walk, so a response holding only the flag byte
                    // yields zero components and no file is opened.
                    if (devName == string.Empty)
                    {
                        // extraction failure
                        break;
                    }
                    else
                    {
                        componentCount++;
                    }
                    // Each component is a name token followed by a 4-byte validity word, a 4-byte
                    // length, a 2-byte big-endian year, five one-byte time fields and then 4-byte
                    // float values.
                    dataValid = (uint)Command.ExtractInteger(cmd.response, p);
                    p += 4;
                    int dataBytes = Command.ExtractInteger(cmd.response, p);
                    p += 4;
                    // The year is the high byte shifted left by 8 plus the low byte, so bytes 0x01
                    // and 0x02 give 258.
                    ushort year = (ushort)(cmd.response[p] << 8);
                    year += cmd.response[p + 1];
                    p += 2;
                    byte month = cmd.response[p++];
                    byte day = cmd.response[p++];
                    byte hour = cmd.response[p++];
                    byte min = cmd.response[p++];
                    byte sec = cmd.response[p++];
                    DateTime fileTimestamp = new DateTime(year, month, day, hour, min, sec, 0);
                    // After the subtraction the length is used as a count of 4-byte floats, so a
                    // stored length of 10 yields 4 values covering 16 bytes, and that count is
                    // written as cnt.
                    dataBytes -= 6;
                    // The file is opened only on the first component, so later components in the
                    // same response add to the same buffer and the same writer.
                    if (componentCount == 1)
                    {
                        Open(ref cts);
                    }
                    // Each component is wrapped in its own humsci entry that carries the device id
                    // and the component timestamp.
                    OpenOneEntry(cmd.devId, fileTimestamp);
                    OpenComponent(devName, dataBytes, dataValid);
                    int finalP = p + (dataBytes * 4);
                    int ciIndex = 1;
                    while (p < finalP)
                    {
                        AddCiValue(Command.ExtractSingle(cmd.response, p), ciIndex++);
                        p += 4;
                    }
                    CloseComponent(devName);
                    CloseOneEntry();

                }
                if (componentCount > 0)
                {
                    Close(ref cts);
                }
                else
                {
                    log.LogMessage(null, "Analysis Result contained no data.");
                }
                // Byte 0 equal to 1 finishes the command, while any other value sets Busy and
                // increases retryCount after the data already parsed has been written.
                if (cmd.response[0] == 1)
                {
                    cmd.status = Command.ResponseStatus.Success;
                }
                else
                {
                    cmd.status = Command.ResponseStatus.Busy;
                    cmd.retryCount++;
                }
            }
        }

        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {

        }

        private void Open(ref CommandThreadState cts)
        {
            StringBuilder filename = new StringBuilder(1024);

            filename.Append(dataFilePath);
            filename.Append(ObcuIdentityConfiguration.FileFriendlyName);
            filename.Append("_");
            filename.Append(CommonStrings.AnalysisFilePrefix);
            filename.Append("_");
            filename.Append(string.Format("ch{0}-", cts.currentCommand.obcuChannel));
            filename.Append(StringUtilities.MakeUTCTimeString(cts.timestamp));
            filename.Append(".xml");
            // Creates the data folder if needed before the file is opened or created.
            Directory.CreateDirectory(dataFilePath);
            if (File.Exists(filename.ToString()))
            {
                cifile = File.Open(filename.ToString(), FileMode.Open, FileAccess.ReadWrite);
                // Moving back 12 bytes places the writer over the closing tag and line break, so
                // the new entries overwrite them and Close appends the closing tag again, leaving
                // one closing tag at the end of the file.
                cifile.Seek(-12, SeekOrigin.End);       //  "</humscis>^r^nEOF"
                anrStreamWriter = new StreamWriter(cifile);
            }
            else
            {
                // A new file gets the XML header, the opening analysis tag and the standard ident
                // block before any entries.
                FileStream f = File.Open(filename.ToString(), FileMode.Create);
                anrStreamWriter = new StreamWriter(f);
                anrStreamWriter.WriteLine(CommonStrings.XmlHeaderTag);
                anrStreamWriter.WriteLine(CommonStrings.AnalysisOpenTag);
                filename.Clear();
                IdentResult.WriteStdIdent(ref filename);
                anrStreamWriter.Write(filename.ToString());
            }
        }

        public void Close(ref CommandThreadState cts)
        {
            // The closing root tag is added to the buffer so that every write of this buffer
            // leaves the file properly closed.
            anrString.AppendLine("</humscis>");
            anrStreamWriter.Write(anrString.ToString());
            anrStreamWriter.Flush();
            anrStreamWriter.Close();
            anrString.Clear();
        }

        public void OpenOneEntry(ushort deviceId, DateTime timestamp)
        {
            anrString.AppendLine("<humsci>");
            anrString.Append("<devid>");
            anrString.Append(deviceId);
            anrString.AppendLine("</devid>");
            anrString.Append("<time>");
            anrString.Append(StringUtilities.MakeUTCTimeString(timestamp));
            anrString.AppendLine("</time>");
            anrString.AppendLine("<data>");
        }

        public void CloseOneEntry()
        {
            anrString.AppendLine("</data>");
            anrString.AppendLine("</humsci>");
        }

        public void OpenComponent(string compKey, int ciCount, uint dataValid)
        {
            char[] brackets = { '<', '>' };

            anrString.Append("<comp code='");
            // Angle brackets are trimmed from the component name, so a token "<MGB>" becomes
            // code='MGB'.
            anrString.Append(compKey.Trim(brackets));
            anrString.Append("' valid='");
            anrString.Append(dataValid);
            anrString.Append("' cnt='");
            anrString.Append(ciCount);
            anrString.Append("'>");

        }

        public void CloseComponent(string compKey)
        {
            anrString.AppendLine("</comp>");
        }

        public void AddCiValue(float ciValue, int ciIndex)
        {
            // Each CI value becomes one self-closing element with its 1-based index.
            anrString.AppendFormat("<ci i='{0}' v='{1}'/>", ciIndex, ciValue);
        }
    }
}
