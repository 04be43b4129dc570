/*
 * Decodes a Calibration Get Data reply that lists a scale and an offset for each analog channel.
 * The values are written to a timestamped text file and echoed through progress. Values outside
 * the expected ranges are marked in their lines and collected in errorMessages, and ReportErrors
 * shows all collected warnings in one dialog after the channels are written. A channel count above
 * 9 is taken as the older reply format: a dialog points to the other command and no channel is
 * decoded. The file is closed in a finally block, so it is released even when decoding throws.
 */
namespace HUMS.ObcuCommand
{
    using System;
    using System.Linq;
    using HUMS.AppConfiguration;
    using System.Configuration;
    using System.IO;
    using System.Windows.Forms;
    using HUMS.Configuration;
    using HUMS.Common;


    class CalDataResult : IResponseProcessor
    {
        HUMS.ErrorLog.HUMS_ErrorLog log = new HUMS.ErrorLog.HUMS_ErrorLog();

        #region Internal Parameters

        CommandProgressReporter _progress;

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

        /// <summary>
        /// Starts null; warnings are appended with +=, which treats null as empty, so the first
        /// warning becomes the whole string.
        /// </summary>
        String errorMessages = null;

        /// <summary>
        /// Shows a modal warning dialog only when at least one warning has been collected.
        /// </summary>
        public void ReportErrors()
        {
            if (null != errorMessages)
            {
                MessageBox.Show(errorMessages, "Calibration Value Warnings",
                          MessageBoxButtons.OK,
                          MessageBoxIcon.Warning,
                          MessageBoxDefaultButton.Button1,
                          MessageBoxOptions.DefaultDesktopOnly);
            }
        }
        #endregion Internal Parameters

        /// <summary>
        /// This function processes responses for Calibration Get Data Command.
        /// 
        /// Byte1   
        /// Number of analog channels N
        /// Unsigned 8, 0x0–0xFF
        /// 
        /// Then for each of the N channels:
        /// Actual Analog In Channel Conditioning Scale, IEEE 754 single
        /// Actual Analog In Channel Conditioning Offset, IEEE 754 single
        /// </summary>
        public override void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            if (cmd.status != Command.ResponseStatus.Success)
            {
                return;
            }

            string valueString, offsetString;

            int currentPos = 0;

            StreamWriter textFile = null;
            // Read from application settings on each call rather than from Config.DataFilePath. A
            // missing or empty setting falls back to a log folder relative to the working
            // directory.
            string dataFilePath = System.Configuration.ConfigurationManager.AppSettings["datafilepath"];

            if (string.IsNullOrEmpty(dataFilePath))
                dataFilePath = @".\log\";

            String fileName =
                        string.Format("AnalogCalibration_{0}", StringUtilities.MakeUTCTimeString(DateTime.Now));

            // The path is joined by plain concatenation, so a configured value needs a trailing
            // separator.
            String outputFile = dataFilePath + fileName + ".txt";
            Directory.CreateDirectory(dataFilePath);

            textFile = new StreamWriter(
                          File.Open(outputFile, FileMode.OpenOrCreate, FileAccess.Write) );

            try
            {
                // The header goes to both the progress reporter and the file; the CAM ID line
                // below goes only to the file.
                string headerLine = "Platform: " + ObcuDeviceConfiguration.AssemblyName + "\n";
                headerLine += "Configuration Revision: " + ObcuDeviceConfiguration.AssemblyVersion + "\n\n";
                ReportProgress(headerLine);
                textFile.Write(headerLine);

                string camIdLine = String.Format("CAM ID Programmed: {0}\n\n", cmd.devId);
                textFile.Write(camIdLine);

                /* First Byte tells us how many channels we have coming in */
                byte numChannels = cmd.response[currentPos];

                // We make sure we didn't get an old analog type object from the Calibration Get Data Protocol Command. If we did, we will throw a message and disregard the Cal Data.
                if (numChannels > 9)
    	        { 
                    // Setting the count to zero skips the channel loop, so the file keeps only the
                    // header lines.
                    numChannels = 0;
                    MessageBox.Show("Error: Old Analog Detected. Please use the other Get Calibration Command (1.1.15 or earlier)", "Use Other Command",
                              MessageBoxButtons.OK,
                              MessageBoxIcon.Warning,
                              MessageBoxDefaultButton.Button1,
                              MessageBoxOptions.DefaultDesktopOnly);
    	        }

                /* Now we know, we want to point at the next byte following the number of channel */
                currentPos++;

                /* Now loop through the remaining bytes */
                for (uint i = 0; i < numChannels; ++i)
                {
                    // Get scale
                    Single Conditioning = Command.ExtractSingle(cmd.response, currentPos);

                    // Example: with a count of 2, channel 1's scale and offset are read at offsets
                    // 1 and 5, and channel 2's at 9 and 13.
                    valueString = string.Format("Channel {0} Scale:    {1}\n", i + 1, Conditioning);

                    // A scale of 1.15 lies outside 0.9 to 1.1, so its line carries the warning and
                    // is also added to errorMessages.
                    if (Conditioning > 1.1 || Conditioning < 0.9)
                    {
                        valueString = string.Format("Channel {0} Scale:    {1}   [WARNING] : Scale value exceeds normal range of 0.9 - 1.1]\n", i + 1, Conditioning);
                        errorMessages += valueString;
                    }
                    ReportProgress(valueString);
                    textFile.Write(valueString);
                    currentPos += sizeof(Single);

                    // Get Offset
                    Conditioning = Command.ExtractSingle(cmd.response, currentPos);

                    offsetString = string.Format("                Offset:    {0}\n", Conditioning);

                    // Offsets are expected within -2 to 2; a value such as -2.5 is flagged and
                    // collected.
                    if (Conditioning > 2 || Conditioning < -2)
                    {
                        offsetString = string.Format("                Offset:   {0}   [WARNING : Offset value exceeds normal range of -2 to 2]\n", Conditioning);
                        errorMessages += offsetString;
                    }
                    ReportProgress(offsetString);
                    textFile.Write(offsetString);
                    currentPos += sizeof(Single);
                }

                // Called after the loop so every warning from this reply appears in a single
                // dialog.
                ReportErrors();
            }
            finally
            {
                // Closing the writer also closes the FileStream it wraps.
                textFile.Close();
            }
        }

        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
        }
    }
}
