using System;
using System.IO;
using System.Linq;
using System.Text;
using HUMS.ErrorLog;
using HUMS.ObcuEvents;
using HUMS.Configuration;
using HUMS.AppConfiguration;
using HUMS.Common;

namespace HUMS.ObcuCommand
{
    /// <summary>
    /// Writes device event records to one XML file per device id and command timestamp. A response
    /// that arrives in several sets adds to the same file over several calls.
    /// </summary>
    public class EventResults: IResponseProcessor
    {
        HUMS_ErrorLog log = new HUMS_ErrorLog();

        StreamWriter evntStreamWriter;
        string dataFilePath = Config.DataFilePath;
        string filename;

        CommandProgressReporter _progress = null;
        public override CommandProgressReporter Progress
        {
            get { return _progress; }
            set { _progress = value; }
        }

        SelectedDeviceHandler _AutoSetIDHandler = null;
        public override SelectedDeviceHandler AutoSetIDHandler
        {
            get { return _AutoSetIDHandler; }
            set { _AutoSetIDHandler = value; }
        }
        
        void ReportProgress(string msg) { if (_progress != null) _progress.ReportProgress(msg); }

        public override void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            if (cmd.status != Command.ResponseStatus.Success)
            {
                // Unexpected device response, ignore response
                return;
            }

            // First character is a count of remaining records AFTER this set of records,
            // so zero means "last set of records". However, if the first character is 
            // zero, there may be no records
            string finalFile = string.Empty;

            // Byte 0 is the remaining-set count, so only the bytes after it hold events. A
            // zero-length response makes this size -1, and the array allocation throws.
            byte[] evntInfo = new byte[cmd.response.Length - 1];
            Array.Copy(cmd.response, 1, evntInfo, 0, evntInfo.Length);

            Events evnts = new ObcuEvents.Events();

            evnts.Extract(evntInfo);

            // If there are events to report, process them
            if (evnts.Count > 0)
            {
                // process event records
                Open(cmd.devId, cts.timestamp);
                foreach (ObcuEvents.Event evnt in evnts)
                {
                    AddEvent(evnt);
                }

                // Only the final set writes the closing tags. Earlier sets leave the file
                // open-ended so the next call can append to it.
                if (cmd.response[0] == 0)
                {
                    // indicate the last one... Close returns the file name of the completed file
                    finalFile = Close(true);
                }
                else
                {
                    Close(false);
                }
            }

            // Busy with a higher retry count tells the caller to fetch the next set. Success ends
            // the sequence, even when no set held any events.
            if (cmd.response[0] == 0)
            {
                cmd.status = Command.ResponseStatus.Success;
                if (evnts.Count > 0)
                {
                    Progress.ReportProgress(log.LogMessage(null, "Result file: '{0}'.", finalFile));
                }
                else
                {
                    ReportProgress("No events found.");
                }
            }
            else
            {
                cmd.status = Command.ResponseStatus.Busy;
                cmd.retryCount++;
            }
        }

        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            // nothing to do
        }
        

        // Open the event data file
        public void Open(ushort deviceId, DateTime timestamp)
        {
            StringBuilder strBld = new StringBuilder(256);

            // build the filename
            filename = BuildEventFileName(deviceId, timestamp);

            // create data directory if it does not already exist
            DirectoryInfo rootDirInfo = Directory.CreateDirectory(dataFilePath);

            // The same device id and timestamp give the same name. An existing file therefore
            // means an earlier set of this command already wrote the header, and new records are
            // appended after it.
            if (File.Exists(filename))
            {
                evntStreamWriter = new StreamWriter(filename, true, Encoding.UTF8);
            }
            else
            {
                // Creates the file, or truncates it, and writes the header that only the first set
                // of a command should write.
                evntStreamWriter = new StreamWriter(filename, false, Encoding.UTF8);

                strBld.AppendLine(CommonStrings.XmlHeaderTag);

                // record the start of the XML file
                strBld.AppendLine("<humsevnt>");

                IdentResult.WriteStdIdent(ref strBld);
                strBld.AppendLine("<events>");
                // Save the device id we are processing here
                strBld.Append("<deviceid>");
                strBld.Append(deviceId);
                strBld.AppendLine("</deviceid>");
                // Save the time when the command started
                strBld.Append("<time>");
                strBld.Append(StringUtilities.MakeUTCTimeString(timestamp));
                strBld.AppendLine("</time>");

                evntStreamWriter.Write(strBld.ToString());
            }

        }

        /// <summary>
        /// The writer is closed whether or not this is the final set, so AddEvent needs a new Open
        /// call first. The file name is returned in both cases.
        /// </summary>
        public string Close(bool final)
        {
            StringBuilder strBld = new StringBuilder(32);

            if (final)
            {
                strBld.AppendLine("</events>");
                strBld.Append("</humsevnt>");
                evntStreamWriter.Write(strBld.ToString());
            }
            evntStreamWriter.Flush();
            evntStreamWriter.Close();

            return filename;
        }

        public void AddEvent(ObcuEvents.Event evntValue)
        {
            StringBuilder strBld = new StringBuilder();

            strBld.AppendFormat("<event type='{0}' ecode='{1}' ts='{2}'>{3}</event>",
                evntValue.type, evntValue.errorCode, evntValue.timeStamp, evntValue.description);

            evntStreamWriter.WriteLine(strBld.ToString());
        }

        /// <summary>
        /// Although this class only saves a file for data that was fetched
        /// from an instrumented device, it has been written in a generic
        /// manner so that it can be used for manual data entry in the
        /// future. So parameters are passed in, implying that the
        /// acquired data could come from another source
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        private string BuildEventFileName(uint deviceId, DateTime timestamp)
        {
            // dataFilePath is used as a plain prefix with no separator added, so it must end in
            // one. Device 5 gives "<path><name>_EVNT_dev5-<utc time>.xml".
            StringBuilder strBld = new StringBuilder();

            // append the results directory path
            strBld.Append(dataFilePath);

            strBld.Append(ObcuIdentityConfiguration.FileFriendlyName);
            strBld.Append("_EVNT");
            strBld.Append("_dev");
            strBld.Append(deviceId);
            strBld.Append("-");
            strBld.Append(StringUtilities.MakeUTCTimeString(timestamp));
            strBld.Append(".xml");

            return strBld.ToString();
        }
    }
}
