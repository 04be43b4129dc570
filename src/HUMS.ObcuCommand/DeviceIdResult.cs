using System;
using System.Linq;
using System.Text;
using HUMS.ErrorLog;
using HUMS.ObcuDeviceDescription;
using HUMS.Common;

namespace HUMS.ObcuCommand
{
    /// <summary>
    /// This class supports the processing of requests to read HW and APP and Bootloader
    /// device descriptors. 
    /// 
    /// Why might you want to do this? This can assist during development to determine 
    /// the precise version of code that is actually running on the DSP. Normally
    /// development code will have non-standard version numbers, and this will help to
    /// demonstrate what is actually running.
    /// 
    /// Additionally, when the DSP boots to the bootloader, the application code will
    /// be checked by the DSP and if it is present and valid, will be run. There are a
    /// couple of ways the device or user could be stuck in bootloader
    ///   1. Application code may be present but it might be bad/corrupt/stale/wrong
    ///   2. There may be no application code present.
    /// 
    /// If you find that you are at the bootloader, you can use this command to make
    /// sure that the user's to-be-applied new bootloader matches the currently loaded one.
    /// </summary>
    public class DeviceIdResult : IResponseProcessor
    {
        /// <summary>
        /// These hold the last decoded values and are returned by the getters. They keep their
        /// defaults until a matching response arrives.
        /// </summary>
        private BootRevisionInfo currentBL = new BootRevisionInfo();
        private DeviceMfgInfo currentMfgInfo = new DeviceMfgInfo();
        private float currTuningFactor = 0.00f;

        /// <summary>
        /// Implement properties
        /// </summary>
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
        void ReportProgress(string msg) { if(_progress != null) _progress.ReportProgress(msg); }

        public override BootRevisionInfo GetCurrentBootloader()
        {
            return currentBL;
        }

        public override DeviceMfgInfo GetCurrentDeviceManufacturingInfo()
        {
            return currentMfgInfo;
        }

        /// <summary>
        /// Method to get the current device tuning factor
        /// </summary>
        /// <returns></returns>
        public override float GetCurrentTuningFactor()
        {
            return currTuningFactor;
        }

        /// <summary>
        /// Processes the Response to DEVICE ID command - as implemented by the IResponseProcessor Interface
        /// </summary>
        /// <param name="cts"></param>
        /// <param name="cmd"></param>
        public override void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            if (cmd.status != Command.ResponseStatus.Success)
            {
                // Didn't get the expected response; nothing we can do
                return;
            }
            
            // break out the passed parameter
            uint detailRequested = Command.ExtractUInt32Integer(cmd.cmdParam, 0);
            System.Text.StringBuilder strBld = new System.Text.StringBuilder();
            
            // The first four bytes of the command parameter select which descriptor came back: 0
            // manufacturing, 1 application, 2 boot-loader. Any other value produces no output and
            // no cache update.
            if (detailRequested == 0)
            {
                // Device Manufacturing Info response
                
                // store the hardware descriptor , but don't save
                DeviceMfgInfo hwDesc = new DeviceMfgInfo();
                // Layout: 0 revision, 1-2 target, 3-4 version, 5-8 serial, 9-12 date, 13-16
                // tuning, 17 terminated, 18 slew rate, 30-31 CRC. Bytes 19-29 are not read, and
                // the response must hold at least 32 bytes.
                hwDesc.StructRevision = cmd.response[0];
                hwDesc.HwTarget = Command.ExtractUInt16Integer(cmd.response, 1);
                hwDesc.HwTargetVersionNumber = Command.ExtractUInt16Integer(cmd.response, 3);
                hwDesc.SerialNumber = Command.ExtractUInt32Integer(cmd.response, 5);
                hwDesc.ManufactureDate = Command.ExtractUInt32Integer(cmd.response, 9);
                hwDesc.TuningData = Command.ExtractSingle(cmd.response, 13);
                hwDesc.Terminated = cmd.response[17];
                hwDesc.SlewRateSlow = cmd.response[18];
                hwDesc.Crc = Command.ExtractUInt16Integer(cmd.response, 30);

                // Store this in the cache
                DeviceDescriptorContainer.AddDeviceHwDescriptor(cmd.devId, hwDesc);

                // ManufactureDate is read as a Unix timestamp.
                DateTime mfgDate = TimeConversion.ConvertFromUnixTimestamp(hwDesc.ManufactureDate);

                string name = HUMS.Configuration.HWConfiguration.HWNameFromTarget(hwDesc.HwTarget); 
                // Only this manufacturing response updates the tuning factor and mfg info that the
                // getters return.
                currTuningFactor = hwDesc.TuningData;
                currentMfgInfo = hwDesc;

                // stringBuilder for output
                strBld.Append("\r\nDevice Manufacturer Info\r\n");
                strBld.AppendFormat("Structure Revision : \t{0}\r\n", hwDesc.StructRevision);
                strBld.AppendFormat("Hardware Target : \t{0}\r\n", name);
                // X4 pads to four hex digits, for example 258 shows as 0x0102.
                strBld.AppendFormat("Hardware Version Num : \t0x{0:X4}\r\n", hwDesc.HwTargetVersionNumber);
                strBld.AppendFormat("Serial Number : \t\t{0}\r\n", hwDesc.SerialNumber);
                strBld.AppendFormat("Manufacture Date : \t{0}\r\n", mfgDate);
                strBld.AppendFormat("Tuning Data : \t\t{0}\r\n", hwDesc.TuningData);
                // Any nonzero byte is shown as Yes, here and for slew rate.
                strBld.AppendFormat("Terminated : \t\t{0}\r\n", hwDesc.Terminated != 0 ? "Yes" : "No");
                strBld.AppendFormat("Slew Rate Slow : \t\t{0}\r\n", hwDesc.SlewRateSlow != 0 ? "Yes" : "No");
                strBld.AppendFormat("Descriptor CRC : \t\t{0}\r\n\r\n", hwDesc.Crc);

                ReportProgress(strBld.ToString());
            }
            else if (detailRequested == 1)
            {
                // Application Code Info response
                
                // store the application descriptor , but don't save
                AppCodeDescriptor appDesc = new AppCodeDescriptor();
                // Layout: 0 revision, 1-4 main start, 5-8 version, 9-10 target, 11-14 load
                // address, 15-18 size, 19-20 code CRC, 30-31 descriptor CRC. This result is cached
                // but not kept in a field.
                appDesc.StructRevision = cmd.response[0];
                appDesc.AppMainStart = Command.ExtractUInt32Integer(cmd.response, 1);
                appDesc.VersionNumber = Command.ExtractUInt32Integer(cmd.response, 5);
                appDesc.HwTarget = Command.ExtractUInt16Integer(cmd.response, 9);
                appDesc.CodeLoadAddress = Command.ExtractUInt32Integer(cmd.response, 11);
                appDesc.CodeNumBytes = Command.ExtractUInt32Integer(cmd.response, 15);
                appDesc.CodeCrc = Command.ExtractUInt16Integer(cmd.response, 19);
                appDesc.Crc = Command.ExtractUInt16Integer(cmd.response, 30);

                // Store this in the cache
                DeviceDescriptorContainer.AddDeviceAppDescriptor(cmd.devId, appDesc);
                
                string name = HUMS.Configuration.HWConfiguration.HWNameFromTarget(appDesc.HwTarget); 

                string version = ConvertVersionNumber(appDesc.VersionNumber);

                // stringBuilder for output
                strBld.Append("\r\nApplication Info\r\n");
                strBld.AppendFormat("Structure Revision : \t{0}\r\n", appDesc.StructRevision);
                // Addresses and sizes are printed in decimal.
                strBld.AppendFormat("App Start Addr : \t\t{0}\r\n", appDesc.AppMainStart);
                strBld.AppendFormat("App Version Num : \t{0}\r\n", version);
                strBld.AppendFormat("Hardware Target : \t{0}\r\n", name);
                strBld.AppendFormat("Code Start Addr : \t{0}\r\n", appDesc.CodeLoadAddress);
                strBld.AppendFormat("Code Size : \t\t{0}\r\n", appDesc.CodeNumBytes);
                strBld.AppendFormat("Code CRC : \t\t{0}\r\n", appDesc.CodeCrc);
                strBld.AppendFormat("Descriptor CRC : \t\t{0}\r\n\r\n", appDesc.Crc);

                ReportProgress(strBld.ToString());
            }
            else if (detailRequested == 2)
            {
                // Boot-Loader response

                // store the boot-loader descriptor , but don't save
                BootRevisionInfo bootDesc = new BootRevisionInfo();
                // Layout: 0 revision, 1-4 version, 5-6 target, 14-15 CRC, so the response must
                // hold at least 16 bytes.
                bootDesc.StructRevision = cmd.response[0];
                bootDesc.VersionNumber = Command.ExtractUInt32Integer(cmd.response, 1);
                bootDesc.HwTarget = Command.ExtractUInt16Integer(cmd.response, 5);
                bootDesc.Crc = Command.ExtractUInt16Integer(cmd.response, 14);
                
                // Store this in the cache
                DeviceDescriptorContainer.AddDeviceBootDescriptor(cmd.devId, bootDesc);

                string name = HUMS.Configuration.HWConfiguration.HWNameFromTarget(bootDesc.HwTarget);
                string version = ConvertVersionNumber(bootDesc.VersionNumber);

                // keep this up to date
                currentBL = bootDesc;

                // stringBuilder for output
                strBld.Append("\r\nBoot-Loader Info\r\n");
                strBld.AppendFormat("Structure Revision : \t\t{0}\r\n", bootDesc.StructRevision);
                strBld.AppendFormat("Boot-Loader Version Num : \t{0}\r\n", version);
                strBld.AppendFormat("Hardware Target : \t\t{0}\r\n", name);
                strBld.AppendFormat("Descriptor CRC : \t\t\t{0}\r\n\r\n", bootDesc.Crc);

                ReportProgress(strBld.ToString());
            }
        }

        /// <summary>
        /// Packed as major in the top byte, minor in the next byte, patch in the low 16 bits:
        /// 0x0A0B0102 gives "10.11.258". The int cast for minor and patch cannot go negative,
        /// because the masks clear the sign bit.
        /// </summary>
        public string ConvertVersionNumber(uint versionNumber)
        {
            // convert Version number
            int vmajor = (int)((versionNumber & 0xff000000) >> 24);
            int vminor = (((int)versionNumber) & 0x00ff0000) >> 16;
            int vpatch = (((int)versionNumber) & 0x0000ffff);

            string version = string.Format("{0}.{1}.{2}", vmajor, vminor, vpatch);

            return version;
        }


        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            // nothing to do
        }
    }
}
