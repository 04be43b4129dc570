/*
 * Decodes a debug-data response into time, position and inertial-sensor readings and reports them
 * as text lines through the optional progress reporter. ProcessResponse ignores any response whose
 * status is not Success. It passes BitBoard responses to ExtractStateData and, for any other
 * device type, reports that no decoder exists. ExtractStateData walks the response from offset 0
 * with one running index, reading fixed-width fields in a set order. It then prints each group,
 * gated by that group's validity flag. Cleanup has no work to do.
 */
using System;
using HUMS.ErrorLog;
using HUMS.ObcuDeviceDescription;

namespace HUMS.ObcuCommand
{
    class DebugDataResult : IResponseProcessor
    {
        HUMS_ErrorLog log = new HUMS_ErrorLog();

        CommandProgressReporter _progress = null;
        public override CommandProgressReporter Progress
        {
            get { return _progress; }
            set { _progress = value; }
        }
        /// <summary>
        /// Messages are dropped when no progress reporter has been assigned.
        /// </summary>
        void ReportProgress(string msg) { if (_progress != null) _progress.ReportProgress(msg); }

        SelectedDeviceHandler _AutoSetIDHandler = null;
        public override SelectedDeviceHandler AutoSetIDHandler
        {
            get { return _AutoSetIDHandler; }
            set { _AutoSetIDHandler = value; }
        }


        public override void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            if (cmd.status != Command.ResponseStatus.Success)
            {
                // Didn't get the expected response; ignore
                return;
            }
            
            // The device type carried on the command, not the response content, chooses the
            // decoder. Adding a device means adding a case here with its own extractor.
            switch (cmd.bitDevType)
            {
                case HUMS.Configuration.OBCU_DeviceType.BitBoard:
                    ExtractStateData(ref cts, ref cmd);
                    break;

                default:
                    // Only the device id is reported here; the response bytes are left undecoded.
                    ReportProgress(string.Format("No Debug Data decode method found for device on CAM ID {0}.", cmd.devId));
                    break;
            }

		}

        /// <summary>
        /// The layout is 4 bytes at offset 0, seven 2-byte time fields (offsets 4-17), the position
        /// flag (18), two 8-byte doubles (20-35), two floats (36-43), the INU flag (44), then
        /// eleven floats (46-89). That is 90 bytes in total, so the response must hold at least
        /// that many.
        /// </summary>
        private void ExtractStateData(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
           
            int nextByteIdx = 0;
            uint gpsTickBeg = Command.ExtractUInt32Integer(cmd.response, nextByteIdx);
            // Every increment must equal the width of the field just read (4 for UInt32 or float,
            // 2 for UInt16, 8 for double). A wrong step shifts every field after it.
            nextByteIdx += 4;
            // time
            UInt16 valid = Command.ExtractUInt16Integer(cmd.response, nextByteIdx);
            nextByteIdx += 2;
            UInt16 month = Command.ExtractUInt16Integer(cmd.response, nextByteIdx);
            nextByteIdx += 2;
            UInt16 year = Command.ExtractUInt16Integer(cmd.response, nextByteIdx);
            nextByteIdx += 2;
            UInt16 date = Command.ExtractUInt16Integer(cmd.response, nextByteIdx);
            nextByteIdx += 2;
            UInt16 hour = Command.ExtractUInt16Integer(cmd.response, nextByteIdx);
            nextByteIdx += 2;
            UInt16 minutes = Command.ExtractUInt16Integer(cmd.response, nextByteIdx);
            nextByteIdx += 2;
            UInt16 seconds = Command.ExtractUInt16Integer(cmd.response, nextByteIdx);
            nextByteIdx += 2;
            // position
            UInt16 valPos = Command.ExtractUInt16Integer(cmd.response, nextByteIdx);
            nextByteIdx += 2;
            double longitude = Command.ExtractDouble(cmd.response, nextByteIdx);
            nextByteIdx += 8;
            double latitude = Command.ExtractDouble(cmd.response, nextByteIdx);
            nextByteIdx += 8;
            float height = Command.ExtractSingle(cmd.response, nextByteIdx);
            nextByteIdx += 4;
            float gndSpeed = Command.ExtractSingle(cmd.response, nextByteIdx);
            nextByteIdx += 4;
            // The INU flag is at offset 44. Gyro, accelerometer and magnetometer values (x, y, z
            // each), then barometer and temperature, follow in that order up to offset 90.
            UInt16 valInu = Command.ExtractUInt16Integer(cmd.response, nextByteIdx);
            nextByteIdx += 2;
            float gyroX = Command.ExtractSingle(cmd.response, nextByteIdx);
            nextByteIdx += 4;
            float gyroY = Command.ExtractSingle(cmd.response, nextByteIdx);
            nextByteIdx += 4;
            float gyroZ = Command.ExtractSingle(cmd.response, nextByteIdx);
            nextByteIdx += 4;
            float accelX = Command.ExtractSingle(cmd.response, nextByteIdx);
            nextByteIdx += 4;
            float accelY = Command.ExtractSingle(cmd.response, nextByteIdx);
            nextByteIdx += 4;
            float accelZ = Command.ExtractSingle(cmd.response, nextByteIdx);
            nextByteIdx += 4;
            float magX = Command.ExtractSingle(cmd.response, nextByteIdx);
            nextByteIdx += 4;
            float magY = Command.ExtractSingle(cmd.response, nextByteIdx);
            nextByteIdx += 4;
            float magZ = Command.ExtractSingle(cmd.response, nextByteIdx);
            nextByteIdx += 4;
            float baro = Command.ExtractSingle(cmd.response, nextByteIdx);
            nextByteIdx += 4;
            float temp = Command.ExtractSingle(cmd.response, nextByteIdx);
            nextByteIdx += 4;

            ReportProgress(string.Format("Time Valid: {0}\n", valid));
            // Time is printed only when the flag equals exactly 1, in date/month/year
            // hour:minutes:seconds order. Any other flag value prints just the flag.
            if (valid == 1)
                ReportProgress(string.Format("Time: {0}/{1}/{2} {3}:{4}:{5}\n",
                                            date, month, year, hour, minutes, seconds));
            ReportProgress(string.Format("Position Valid: {0}\n", valPos));
            // The format prints latitude first even though longitude was read first.
            if (valPos == 1)
                ReportProgress(string.Format("Position: lat: {0}, lon: {1}, alt: {2}, gs: {3}\n",
                    latitude, longitude, height, gndSpeed));
            // The INU flag uses the opposite sense from the time and position flags: 0 prints "INU
            // Valid: 1" followed by all eleven readings. Any nonzero value is printed as it is,
            // with no readings.
            if (valInu == 0)
            {
                ReportProgress(string.Format("INU Valid: {0}\n", 1));
                ReportProgress(string.Format("x Gyro : {0}\n", gyroX));
                ReportProgress(string.Format("y Gyro : {0}\n", gyroY));
                ReportProgress(string.Format("z Gyro : {0}\n", gyroZ));
                ReportProgress(string.Format("x Accel: {0}\n", accelX));
                ReportProgress(string.Format("y Accel: {0}\n", accelY));
                ReportProgress(string.Format("z Accel: {0}\n", accelZ));
                ReportProgress(string.Format("x Mag  : {0}\n", magX));
                ReportProgress(string.Format("y Mag  : {0}\n", magY));
                ReportProgress(string.Format("z Mag  : {0}\n", magZ));
                ReportProgress(string.Format("baro   : {0}\n", baro));
                ReportProgress(string.Format("temp   : {0}\n", temp));
            }
            else
            {
                ReportProgress(string.Format("INU Valid: {0}\n", valInu));
            }
            
        }

        /// <summary>
        /// Nothing is held open between calls, so no cleanup is needed.
        /// </summary>
        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            // nothing to do
        }
        
    }
}
