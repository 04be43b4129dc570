/*
 * Decodes a Built In Test reply into an XML results file and a readable text report, and shows the
 * operator a pass or fail verdict. While the reply is Busy, the command waits five seconds and its
 * retry count rises. On Success, Open writes the header, and ProcessResponse reads keyword tokens
 * and hands each to an Add method that consumes its fixed-size payload and advances the shared
 * position. Close then writes the XML file and reports the text. The device, temperature and RAM
 * handlers fold their fault codes into overallTestResult, which Close uses for the verdict.
 */
namespace HUMS.ObcuCommand
{
    using HUMS.AppConfiguration;
    using HUMS.Common;
    using HUMS.Configuration;
    using System;
    using System.Linq;
    using System.Text;
    using System.IO;
    using System.Windows.Forms;

    internal class BITResult : IResponseProcessor
    {

        #region Internal Parameters

        HUMS.ErrorLog.HUMS_ErrorLog log = new HUMS.ErrorLog.HUMS_ErrorLog();

        /// <summary>
        /// Data Path with Directory from Configuration File.
        /// </summary>
        string dataFilePath = Config.DataFilePath;

        /// <summary>
        /// XML body of the results file; Close appends the closing tags and writes it out.
        /// </summary>
        StringBuilder bitResString = new StringBuilder(4096);
        /// <summary>
        /// Readable summary passed to the progress reporter in Close; only the error code, device,
        /// temperature and RAM records add to it.
        /// </summary>
        StringBuilder bitReportString = new StringBuilder(4096);

        /// <summary>
        /// Becomes false once any checked fault code is non-zero, because each check ANDs in
        /// faultCode == 0.
        /// </summary>
        bool overallTestResult = true;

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

        void ReportProgress(string msg)
        {
            if (null != _progress)
            {
                _progress.ReportProgress(msg);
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

        #endregion Internal Parameters

        /// <summary>
        /// Processes responses that are returned for Built In Test Execute Command.
        /// 
        /// This command returns processed BIT data.
        /// </summary>
        public override void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            // The status stays Busy here; only the retry count and a five-second pause are added
            // before returning.
            if (cmd.status == Command.ResponseStatus.Busy)
            {
                // BIT is still running.
                ReportProgress(log.LogMessage(null, "BIT is active."));
                cmd.retryCount++;

                // wait before making next request
                System.Threading.Thread.Sleep(5000); // in milliseconds
            }
            else if (cmd.status == Command.ResponseStatus.Success)
            {
                // Reset for each successful reply so faults from an earlier reply do not carry
                // into this verdict.
                overallTestResult = true;

                Open(cmd.devId, cts.timestamp);
                
                // There is no leading flag byte in this reply, so tokens start at offset 0.
                int pos = 0; // position.
                string feature = string.Empty;
                
                while (pos < cmd.response.Length)
                {
                    // ExtractToken moves pos past the keyword; the matched handler then moves it
                    // past that keyword's payload.
                    feature = Command.ExtractToken(cmd.response, ref pos, cmd.response.Length);
                    if (feature.Equals(string.Empty))
                    {
                        break;
                    }

                    // Tokens are compared with their angle brackets included. An unrecognised
                    // token consumes only its own bytes, and parsing goes on from there.
                    if (feature.Equals("<ec>"))
                    {
                        AddErrorCode(cmd.response, ref pos);
                    }
                    else if (feature.Equals("<meas>"))
                    {
                        AddMeas(cmd.response, ref pos);
                    }
                    else if (feature.Equals("<test>"))
                    {
                        AddTest(cmd.response, ref pos);
                    }
                    else if (feature.Equals("<stats>"))
                    {
                        AddStats(cmd.response, ref pos);
                    }
                    else if (feature.Equals("<ram>"))
                    {
                        AddRam(cmd.response, ref pos);
                    }
                    else if (feature.Equals("<device>"))
                    {
                        // The payload layout is chosen by the device type carried on the command,
                        // not by anything in the reply.
                        AddDevice(cmd.response, ref pos, cmd.bitDevType);
                    }
                    else if (feature.Equals("<temp>"))
                    {
                        AddTemp(cmd.response, ref pos);
                    }
                }
                // Close runs only on the Success path, so a Busy reply writes no file and shows no
                // verdict.
                Close(cmd.devId, cts.timestamp);
            }
        }

        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
        }

        void Open(UInt16 deviceId, DateTime timestamp)
        {
            // BIT Results
            bitResString.AppendLine(CommonStrings.XmlHeaderTag);
            bitResString.AppendLine("<thmbitr>");

            // The report starts with a blank line that separates it from earlier progress
            // messages.
            bitReportString.AppendLine();
            bitReportString.AppendLine("BIT Results");


            // Site, location, assembly and serial number come from configuration, not from the
            // reply.
            bitResString.Append("<site>");
            bitResString.Append(ObcuIdentityConfiguration.SiteName);
            bitResString.AppendLine("</site>");

            bitResString.Append("<location>");
            bitResString.Append(ObcuIdentityConfiguration.LocationName);
            bitResString.AppendLine("</location>");

            bitResString.Append("<assembly>");
            bitResString.Append(ObcuDeviceConfiguration.AssemblyName);
            bitResString.AppendLine("</assembly>");

            bitResString.Append("<sernum>");
            bitResString.Append(ObcuSerialNumberConfiguration.SerialNumber);
            bitResString.AppendLine("</sernum>");

            bitResString.Append("<deviceid>");
            bitResString.Append(deviceId);
            bitResString.AppendLine("</deviceid>");

            bitReportString.Append("Device : ");
            bitReportString.Append(deviceId);
            bitReportString.AppendLine();

            bitResString.Append("<time>");
            bitResString.Append(StringUtilities.MakeUTCTimeString(timestamp));
            bitResString.AppendLine("</time>");

            bitResString.AppendLine("<data>");
        }

        /// <summary>
        /// Reads a 2-byte error code into both buffers and advances pos by 2; it does not change
        /// overallTestResult.
        /// </summary>
        void AddErrorCode(byte[] src, ref int pos)
        {
            bitResString.Append("<ec>");
            bitResString.Append(Command.ExtractUInt16Integer(src, pos));     // error code
            
            bitReportString.Append("Measurement Error Code : ");
            bitReportString.Append(Command.ExtractUInt16Integer(src, pos));  // error code
            bitReportString.AppendLine();

            pos += sizeof(UInt16);

            bitResString.AppendLine("</ec>");
        }

        /// <summary>
        /// Reads four floats, 16 bytes, into the attributes of one meas element; nothing goes to
        /// the text report or the verdict.
        /// </summary>
        void AddMeas(byte[] src, ref int pos)
        {
            bitResString.Append("<meas mean='");    
            bitResString.Append(Command.ExtractSingle(src, pos));/*mean*/              pos += sizeof(float);
            bitResString.Append("' rms='");
            bitResString.Append(Command.ExtractSingle(src, pos));/*variance2*/         pos += sizeof(float);
            bitResString.Append("' pp='");
            bitResString.Append(Command.ExtractSingle(src, pos));/*peak-to-peak*/      pos += sizeof(float);
            bitResString.Append("' kur='");
            bitResString.Append(Command.ExtractSingle(src, pos));/*excess_kurtosis*/   pos += sizeof(float);
            bitResString.AppendLine("'/>");
        }

        /// <summary>
        /// Each device payload is a run of fault-code and float fields whose layout depends on
        /// devType; every fault code read here feeds the overall verdict.
        /// </summary>
        void AddDevice(byte[] src, ref int pos, OBCU_DeviceType devType)
        {
            UInt16 faultCode = 0;
            bitResString.AppendLine("<device>");

            switch (devType)
            {
                // Accelerometer layout: filter fault code (2 bytes), fail value (4), DC fault code
                // (2), offset (4) and RMS (4), 16 bytes in all.
                case OBCU_DeviceType.HS_Accel:
                case OBCU_DeviceType.LS_Accel:
                    faultCode = Command.ExtractUInt16Integer(src, pos);      // fault code
                    overallTestResult &= faultCode == 0;
                    bitResString.Append("<filter-network fault='");   
                    bitResString.Append(faultCode);
                    
                    bitReportString.Append("Accel Filter Network Test : Fault Code = ");
                    bitReportString.Append(faultCode);

                    pos += sizeof(UInt16);
                    bitResString.Append("' value='");
                    // Each float is read twice at the same pos, once for each buffer, before pos
                    // advances.
                    bitResString.Append(Command.ExtractSingle(src, pos));            // filter_network_fail_value
                    bitResString.AppendLine("'/>");

                    bitReportString.Append(" Value = ");
                    bitReportString.Append(Command.ExtractSingle(src, pos));
                    bitReportString.AppendLine();
                    pos += sizeof(float);

                    faultCode = Command.ExtractUInt16Integer(src, pos);      // fault code
                    overallTestResult &= faultCode == 0;
                    bitResString.Append("<dc-response fault='");     
                    bitResString.Append(faultCode);
                    
                    bitReportString.Append("Accel DC Response Test : Fault Code = ");
                    bitReportString.Append(faultCode);

                    pos += sizeof(UInt16);
                    bitResString.Append("' offset='");
                    bitResString.Append(Command.ExtractSingle(src, pos));          // offset_value
                    
                    bitReportString.Append(" Offset = ");
                    bitReportString.Append(Command.ExtractSingle(src, pos));
                    
                    pos += sizeof(float);
                    bitResString.Append("' rms='");
                    bitResString.Append(Command.ExtractSingle(src, pos));          // rms_value
                    bitResString.AppendLine("'/>");

                    bitReportString.Append(" RMS = ");
                    bitReportString.Append(Command.ExtractSingle(src, pos));
                    bitReportString.AppendLine();
                    pos += sizeof(float);
                    break;

                case OBCU_DeviceType.Tach:
                    faultCode = Command.ExtractUInt16Integer(src, pos);      // fault code
                    overallTestResult &= faultCode == 0;
                    bitResString.Append("<rpm fault='");             
                    bitResString.Append(faultCode);
                   
                    bitReportString.Append("Tach RPM Test : Fault Code = ");
                    bitReportString.Append(faultCode);

                    pos += sizeof(UInt16);
                    bitResString.Append("' value='");
                    bitResString.Append(Command.ExtractSingle(src, pos));         // rpm value
                    bitResString.AppendLine("'/>");

                    bitReportString.Append(" RPM = ");
                    bitReportString.Append(Command.ExtractSingle(src, pos));
                    bitReportString.AppendLine();
                    pos += sizeof(float);

                    // Skips 10 more bytes after the 6-byte RPM record, so the tach payload also
                    // takes 16 bytes, the same as the accelerometer payload.
                    pos += 10;
                    break;

                // Other device types read nothing and leave pos unchanged, which gives an empty
                // device element.
                default:
                    break;
            }

            bitResString.AppendLine("</device>");
        }

        /// <summary>
        /// Temperature payload: fault code (2 bytes), reference (4) and measured value (4), 10
        /// bytes in all; a non-zero fault code fails the verdict.
        /// </summary>
        void AddTemp(byte[] src, ref int pos)
        {
            UInt16 faultCode = Command.ExtractUInt16Integer(src, pos);       // fault code
            overallTestResult &= faultCode == 0;
            bitResString.Append("<temp fault='");    
            bitResString.Append(faultCode);
            
            bitReportString.Append("Temperature Test : Fault Code = ");
            bitReportString.Append(faultCode);

            pos += sizeof(UInt16);
            bitResString.Append("' ref='");
            bitResString.Append(Command.ExtractSingle(src, pos));
            
            bitReportString.Append(" Reference = ");
            bitReportString.Append(Command.ExtractSingle(src, pos));

            pos += sizeof(float);
            bitResString.Append("' meas='");
            bitResString.Append(Command.ExtractSingle(src, pos));          // measured_value
            bitResString.AppendLine("'/>");

            bitReportString.Append(" Measured = ");
            bitReportString.Append(Command.ExtractSingle(src, pos));          // measured_value
            bitReportString.AppendLine();

            pos += sizeof(float);
        }

        /// <summary>
        /// Same 16-byte, four-float layout as AddMeas, written as a test element.
        /// </summary>
        void AddTest(byte[] src, ref int pos)
        {
            bitResString.Append("<test mean='");
            bitResString.Append(Command.ExtractSingle(src, pos));/*mean*/              pos += sizeof(float);
            bitResString.Append("' rms='");
            bitResString.Append(Command.ExtractSingle(src, pos));/*variance2*/         pos += sizeof(float);
            bitResString.Append("' pp='");
            bitResString.Append(Command.ExtractSingle(src, pos));/*peak-to-peak*/      pos += sizeof(float);
            bitResString.Append("' kur='");
            bitResString.Append(Command.ExtractSingle(src, pos));/*excess_kurtosis*/   pos += sizeof(float);
            bitResString.AppendLine("'/>");
        }

        /// <summary>
        /// Five floats, 20 bytes, go into one stat element; nothing goes to the text report or the
        /// verdict.
        /// </summary>
        void AddStats(byte[] src, ref int pos)
        {
            bitResString.Append("<stat bslmean='");  
            bitResString.Append(Command.ExtractSingle(src, pos));/*bit simple moving average*/
                                                                               pos += sizeof(float);
            bitResString.Append("' bsloffset='");
            bitResString.Append(Command.ExtractSingle(src, pos));/*bit simple moving average*/
                                                                               pos += sizeof(float);
            bitResString.Append("' offset='");
            bitResString.Append(Command.ExtractSingle(src, pos));/*dc offset*/        pos += sizeof(float);
            bitResString.Append("' merr='");
            bitResString.Append(Command.ExtractSingle(src, pos));/*moving error*/      pos += sizeof(float);
            bitResString.Append("' oerr='");
            bitResString.Append(Command.ExtractSingle(src, pos));/*offset error*/      pos += sizeof(float);
            bitResString.AppendLine("'/>");
        }

        /// <summary>
        /// RAM payload: fault code (2 bytes) and three unsigned 32-bit parameters (4 each), 14
        /// bytes in all.
        /// </summary>
        void AddRam(byte[] src, ref int pos)
        {
            UInt16 faultCode = Command.ExtractUInt16Integer(src, pos);	/*Fault Code*/
            overallTestResult &= faultCode == 0;

            bitResString.Append("<ram fault='");
            bitResString.Append(faultCode);
            
            bitReportString.Append("RAM Test : Fault Code = ");
            bitReportString.Append(faultCode);
            
            pos += sizeof(UInt16);
            bitResString.Append("' param1='");
            bitResString.Append(Command.ExtractUInt32Integer(src, pos));/*parameter1*/
            bitReportString.Append(" Param 1 = ");
            bitReportString.Append(Command.ExtractUInt32Integer(src, pos));
            pos += sizeof(UInt32);
            bitResString.Append("' param2='");
            bitResString.Append(Command.ExtractUInt32Integer(src, pos));/*parameter2*/
            bitReportString.Append(" Param 2 = ");
            bitReportString.Append(Command.ExtractUInt32Integer(src, pos));
            pos += sizeof(UInt32);
            bitResString.Append("' param3='");
            bitResString.Append(Command.ExtractUInt32Integer(src, pos));/*parameter3*/
            bitResString.AppendLine("'/>");
            bitReportString.Append(" Param 3 = ");
            bitReportString.Append(Command.ExtractUInt32Integer(src, pos));
            bitReportString.AppendLine();

            pos += sizeof(UInt32);
        }

        void Close(UInt16 deviceId, DateTime timestamp)
        {
            string resultsFile;
            StreamWriter bitResultsWriter;

            // Closes the data and root elements opened in Open before the buffer is written.
            bitResString.AppendLine("</data>");
            bitResString.AppendLine("</thmbitr>");

            Directory.CreateDirectory(dataFilePath);

            resultsFile = MakeBitResultFilename(deviceId, timestamp);
            // Passing false overwrites any existing file of the same name instead of appending to
            // it.
            bitResultsWriter = new StreamWriter(resultsFile, false, System.Text.UTF8Encoding.UTF8);
            bitResultsWriter.Write(bitResString.ToString());
            bitResultsWriter.Flush();
            bitResultsWriter.Close();

            ReportProgress(log.LogMessage(null, "Results File: '{0}'.", resultsFile));
            // A single space is sent as a spacer line around the text report.
            ReportProgress(" ");
            ReportProgress(bitReportString.ToString());
            if (overallTestResult)
            {
                ReportProgress("Test Status is : PASSED");
            }
            else
            {
                ReportProgress("Test Status is : FAILED");

                // MessageBox.Show is modal, so the thread handling this response waits until the
                // operator closes the dialog.
                MessageBox.Show("Test Status is : FAILED",
                                "BIT Results",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Hand);
            }
            ReportProgress(" ");
        }

        /// <summary>
        /// Makes a result file name string using device id and time stamp. 
        /// </summary>
        /// <returns></returns>
        string MakeBitResultFilename(UInt32 deviceId, DateTime timestamp)
        {
            // Example: device 3 gives the data path, the friendly name, "_", the BIT prefix,
            // "_cam3-", the UTC time string and ".xml". Each device and timestamp therefore gets
            // its own file, and the data path needs a trailing separator.
            StringBuilder fileName = new StringBuilder(256);

            fileName.Append(dataFilePath);
            fileName.Append(ObcuIdentityConfiguration.FileFriendlyName);
            fileName.Append("_");
            fileName.Append(CommonStrings.BitFilePrefix);
            fileName.Append("_cam");
            fileName.Append(deviceId);
            fileName.Append("-");
            fileName.Append(StringUtilities.MakeUTCTimeString(timestamp));
            fileName.Append(".xml");

            return fileName.ToString();
        }
    }
}
