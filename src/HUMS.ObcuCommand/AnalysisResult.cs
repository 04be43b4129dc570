/*
 * Turns each Read Analysis Results reply into one XML entry written to a per-channel file under
 * the configured data path. ProcessResponse builds the entry in the anrString buffer through
 * OpenOneEntry, OpenComponent, AddCiValue, CloseComponent and CloseOneEntry, in that nesting
 * order. Open must run first, since it clears the buffer and opens the writer. Close must run
 * last, since it appends the closing root tag, writes the buffer and closes the writer. When the
 * target file already exists, Open rewinds over its closing tag so the new entry lands inside the
 * existing root element.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

using HUMS.Common;
using HUMS.Configuration;
using HUMS.AppConfiguration;


namespace HUMS.ObcuCommand
{
    public class AnalysisResult : IResponseProcessor
    {
        #region Internal Parameters
        HUMS.ErrorLog.HUMS_ErrorLog log = new HUMS.ErrorLog.HUMS_ErrorLog();

        /// <summary>
        /// Used as a plain prefix of the file name, so the configured path needs a trailing
        /// separator for the file to land inside that directory.
        /// </summary>
        string dataFilePath = Config.DataFilePath;

        /// <summary>
        /// Holds the text of the entry being built; it reaches the file only when Close writes it.
        /// </summary>
        StringBuilder anrString = new StringBuilder(4096);
        /// <summary>
        /// Set only when an existing file is reopened; the writer wraps it, and closing the writer
        /// closes this stream too.
        /// </summary>
        FileStream cifile = null;
        StreamWriter anrStreamWriter = null;

        CommandProgressReporter _progress = null;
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

        SelectedDeviceHandler _AutoSetIDHandler;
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

        void ReportProgress(string msg)
        {
            if (null != _progress)
            {
                _progress.ReportProgress(msg);
            }
        }
        #endregion Internal Parameters

        /// <summary>
        /// This function processes responses for Read Analysis Results Command.
        /// The first byte is the completion flag, followed by a list of features.
        /// Each feature is a keyword, a validity value, a count of CI values and the CI values (4 bytes each).
        /// </summary>
        public override void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            if (cmd.status != Command.ResponseStatus.Success)
            {
                return;
            }

            int componentCount = 0;
            string feature = string.Empty;
            // Starts at 1 because byte 0 is the completion flag checked at the end.
            int pos = 1;

            Open(ref cts);

            OpenOneEntry(cmd.devId, cts.timestamp);

            while (pos < cmd.response.Length)
            {
                // ExtractToken advances pos past the keyword; an empty token ends parsing even if
                // bytes remain.
                feature = Command.ExtractToken(cmd.response, ref pos, cmd.response.Length);
                if (feature == string.Empty)
                {
                    break;
                }

                componentCount++;

                // The validity value and the CI count are each read as 4-byte integers, so pos
                // moves 8 bytes before the first CI value.
                UInt32 dataValid = (UInt32)Command.ExtractInteger(cmd.response, pos);
                pos += sizeof(int);

                int componentCiCount = Command.ExtractInteger(cmd.response, pos);
                pos += sizeof(int);

                OpenComponent(feature, componentCiCount, dataValid);

                // Example: with pos at 20 and a count of 3, ciLimit is 32, and CI values numbered
                // 1 to 3 are read at offsets 20, 24 and 28.
                int ciLimit = pos + componentCiCount * sizeof(float);
                int ciNumber = 1;
                while (pos < ciLimit)
                {
                    float ciValue = Command.ExtractSingle(cmd.response, pos);
                    AddCiValue(ciValue, ciNumber++);
                    pos += sizeof(float);
                }
                CloseComponent(feature);
            }
            CloseOneEntry();

            // Both branches call Close, so the file always ends with its closing root tag and the
            // writer is released.
            if (componentCount > 0)
            {
                Close(ref cts);
            }

            else
            {
                // Clearing the buffer drops the empty entry opened above, so only the closing root
                // tag is written back.
                anrString.Clear();
                Close(ref cts);
                log.LogMessage(null, "Analysis Result contained no data.");
            }

            // The completion flag is checked after the data is stored, so values from a reply that
            // is not yet complete are still written.
            if (cmd.response[0] == 0x01)
            {
                cmd.status = Command.ResponseStatus.Success;
            }
            else
            {
                cmd.status = Command.ResponseStatus.Busy;

                // repeat command until cleared or max retries has reached
                cmd.retryCount++;
            }
        }

        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
        }

        private void Open(ref CommandThreadState cts)
        {
            // The name is the data path, the friendly name, the analysis prefix, the channel as
            // "chN-" and the UTC time string. Replies for the same channel and timestamp therefore
            // share one file.
            StringBuilder fileName = new StringBuilder(1024);
            anrString.Clear();

            fileName.Append(dataFilePath);
            fileName.Append(ObcuIdentityConfiguration.FileFriendlyName);
            fileName.Append("_");
            fileName.Append(CommonStrings.AnalysisFilePrefix);
            fileName.Append("_");
            fileName.Append(string.Format("ch{0}-", cts.currentCommand.obcuChannel));
            fileName.Append(StringUtilities.MakeUTCTimeString(cts.timestamp));
            fileName.Append(".xml");

            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(dataFilePath);
            if (File.Exists(fileName.ToString()))
            {
                cifile = File.Open(fileName.ToString(), FileMode.Open, FileAccess.ReadWrite);
                // Rewinds 12 bytes: the 10 characters of "</humscis>" plus the CR LF line ending
                // that Close writes after it. The next write then overwrites the old closing tag.
                cifile.Seek(-12, SeekOrigin.End);
                anrStreamWriter = new StreamWriter(cifile);
            }
            else
            {
                // A new file gets the XML header, the opening root tag and the standard identity
                // block before any entry.
                FileStream file = File.Open(fileName.ToString(), FileMode.Create);
                anrStreamWriter = new StreamWriter(file);

                anrStreamWriter.WriteLine(CommonStrings.XmlHeaderTag);
                anrStreamWriter.WriteLine(CommonStrings.AnalysisOpenTag);

                fileName.Clear();
                // fileName is reused here as a scratch buffer for the identity text.
                IdentResult.WriteStdIdent(ref fileName);
                anrStreamWriter.Write(fileName.ToString());
            }
        }

        public void Close(ref CommandThreadState cts)
        {
            // Close depends on Open having created anrStreamWriter; without it the Write call has
            // a null writer.
            anrString.AppendLine("</humscis>");
            anrStreamWriter.Write(anrString.ToString());
            anrStreamWriter.Flush();
            anrStreamWriter.Close();
        }

        public void OpenOneEntry(UInt16 deviceId, DateTime timestamp)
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

        public void OpenComponent(string compKey, int ciCount, UInt32 dataValid)
        {
            char[] delimChars = { '<', '>' };
            anrString.Append("<comp code='"); 
            // Trimming '<' and '>' turns a keyword such as "<abc>" into "abc" for the code
            // attribute.
            anrString.Append(compKey.Trim(delimChars));
            anrString.Append("' valid='");
            anrString.Append(dataValid);
            anrString.Append("' cnt='");
            anrString.Append(ciCount);
            anrString.Append("'>");
        }
        /// <summary>
        /// compKey is not used; every component gets the same closing tag.
        /// </summary>
        public void CloseComponent(string compKey)
        {
            anrString.AppendLine("</comp>");
        }

        public void AddCiValue(float ciValue, int ciIndex)
        {
            // AppendFormat without a format provider uses the current culture, so the decimal
            // separator of v follows the machine's settings.
            anrString.AppendFormat("<ci i='{0}' v='{1}'/>", ciIndex, ciValue);
        }

    }
}
