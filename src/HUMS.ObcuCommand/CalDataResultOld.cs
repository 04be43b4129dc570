/*
 * Decodes the older calibration reply, which has no channel count, by reading exactly 8 channels
 * of scale and offset floats from the start of the response. Each value is written to a
 * timestamped text file and echoed through progress, with a note when it lies outside the expected
 * range. Out-of-range values are only noted in their lines; no warning dialog is shown. The writer
 * is closed in a finally block, so the file is released even if decoding throws.
 */
namespace HUMS.ObcuCommand
{
    using System;
    using HUMS.AppConfiguration;
    using System.Configuration;
    using System.IO;
    using HUMS.Common;


    class CalDataResultOld : IResponseProcessor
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

        #endregion Internal Parameters

        /// <summary>
        /// This function processes responses for the older Calibration Get Data Command.
        /// The response holds 8 channels, each with a Scale and an Offset value (IEEE 754 single).
        /// </summary>
        public override void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            if (cmd.status != Command.ResponseStatus.Success)
            {
                return;
            }

            string outputString;
            string valueString;
            string offsetString;

            StreamWriter textFile = null;
            // Taken from application settings on each call, with a fallback to a log folder
            // relative to the working directory. The value is used as a plain prefix, so it needs
            // a trailing separator.
            string dataFilePath = System.Configuration.ConfigurationManager.AppSettings["datafilepath"];

            if (string.IsNullOrEmpty(dataFilePath))
                dataFilePath = @".\log\";

            string fileName = 
                        string.Format("AnalogCalibration_{0}", StringUtilities.MakeUTCTimeString(DateTime.Now));

            string outputFile = dataFilePath + fileName + ".txt";
            Directory.CreateDirectory(dataFilePath);

            textFile = new StreamWriter(
                          File.Open(outputFile, FileMode.OpenOrCreate, FileAccess.Write));

            try
            {
                // Channel i's scale sits at offset 8*i and its offset at 8*i + 4, so the eight
                // channels take 64 bytes.
                int currentPos = 0;

                for (uint i = 0; i < 8; ++i)
                {
                    // The leading blank line goes only to the progress reporter, not to the file.
                    if (i == 0)
                    {
                        outputString = string.Format("\n");
                        ReportProgress(outputString);
                    }

                    Single Conditioning = Command.ExtractSingle(cmd.response, currentPos);

                    valueString = string.Format("Channel {0} Scale  , {1}\n", i+1, Conditioning);

                    // A scale outside 0.9 to 1.1, for example 0.85, gets the note added to its
                    // line.
                    if (Conditioning > 1.1 || Conditioning < 0.9)
                    {
                        valueString = string.Format("Channel {0} Scale  , {1}   [Note : Scale value exceeds 10%]\n", i+1, Conditioning);
                    }
                    ReportProgress(valueString);
                    textFile.Write(valueString);
                    currentPos += sizeof(Single);
   
                    Conditioning = Command.ExtractSingle(cmd.response, currentPos);

                    offsetString = string.Format("                 Offset , {0}\n", Conditioning);

                    // An offset outside -2 to 2 gets a note, and the value is still written.
                    if (Conditioning > 2 || Conditioning < -2)
                    {
                        offsetString = string.Format("                 Offset , {0}   [Note : Offset value exceeds normal range ]\n", Conditioning);
                    }
                    ReportProgress(offsetString);
                    textFile.Write(offsetString);
                    currentPos += sizeof(Single);
                }
            }
            finally
            {
                textFile.Close();
            }
        }

        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
        }
    }
}
