/*
 * Interprets the status byte of an acquisition status reply and turns it into a command status
 * that the polling caller acts on. The first response byte is tested in a fixed order: the active
 * flag first, then the complete flag, and the error flag only when complete is set. An active
 * acquisition marks the command Busy, raises its retry count and pauses one second before
 * returning. A completed acquisition with the error flag reads a four-byte error code and fails
 * the command. In every other case a Success status is left in place.
 */
using System;

namespace HUMS.ObcuCommand
{

    public class AcqStatusResult : IResponseProcessor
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

        /// <summary>
        /// Progress is optional; with no reporter attached the text is still logged but not
        /// forwarded.
        /// </summary>
        void ReportProgress(string msg)
        {
            if (null != _progress)
            {
                _progress.ReportProgress(msg);
            }
        }
        #endregion Internal Parameters

        /// <summary>
        /// Processes responses for the Acquisition Status Command.
        /// Byte1 bit0: acquisition active, bit1: acquisition complete, bit2: error (error code follows).
        /// </summary>
        public override void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            if (cmd.status != Command.ResponseStatus.Success)
            {
            }

            else if ((cmd.response[0] & 0x01) > 0)
            {
                // Bit0 is tested before bit1, so a status byte such as 0x03 is handled here as
                // still active; the one-second sleep below spaces out the next poll.
                ReportProgress(log.LogMessage(null, "Acquisition is active."));
                cmd.status = Command.ResponseStatus.Busy;
                cmd.retryCount++;
                System.Threading.Thread.Sleep(1000);
            }
            else if ((cmd.response[0] & 0x02) > 0)
            {
                if ((cmd.response[0] & 0x04) > 0)
                {
                    // The error code is the four bytes that follow the status byte, starting at
                    // offset 1.
                    UInt32 errorCode = Command.ExtractUInt32Integer(cmd.response, 1);
                    ReportProgress(log.LogMessage(null, "Acquisition failed with Error '{0}'.", errorCode));
                    cmd.retryCount = 0;
                    cmd.status = Command.ResponseStatus.Fail;
                }
                else
                {
                    ReportProgress(log.LogMessage(null, "Acquisition is complete."));
                }

            }
            else
            {
                ReportProgress(log.LogMessage(null, "No Acquisition active."));
            }
        }

        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
        }
    }
}
