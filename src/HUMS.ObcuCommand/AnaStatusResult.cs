/*
 * Decodes an analysis status reply into a command status for polling. Replies that did not succeed
 * are returned untouched. Bit0 of the first byte means analysis is running: the command becomes
 * Busy, its retry count rises and the thread sleeps five seconds before returning. Bit1 means
 * finished. When bit2 is also set, a two-byte error code at offset 1 is reported and the command
 * fails with its retry count reset. A finished reply without bit2, or a reply with neither bit,
 * keeps Success.
 */
using System;

namespace HUMS.ObcuCommand
{

    public class AnaStatusResult : IResponseProcessor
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

        public override void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            if (cmd.status != Command.ResponseStatus.Success)
            {
                return;
            }

            // Bit0 is checked before bit1, so a byte such as 0x03 counts as active rather than
            // complete.
            if ((cmd.response[0] & 0x01) > 0)
            {
                cmd.status = Command.ResponseStatus.Busy;
                ReportProgress(log.LogMessage(null, "Analysis is active."));
                cmd.retryCount++;

                // wait before making next request
                System.Threading.Thread.Sleep(5000); // in milliseconds

            }
            else if ((cmd.response[0] & 0x02) > 0)
            {
                if ((cmd.response[0] & 0x04) > 0)
                {
                    // Unlike the acquisition status, this error code is only 16 bits wide, read
                    // from the two bytes after the status byte.
                    UInt16 errorCode = Command.ExtractUInt16Integer(cmd.response, 1);
                    ReportProgress(log.LogMessage(null, "Analysis failed with Error: '{0}'.", errorCode));
                    cmd.retryCount = 0;
                    cmd.status = Command.ResponseStatus.Fail;
                }

                else
                {
                    ReportProgress(log.LogMessage(null, "Analysis is Complete."));
                }
            }
            else
            {
                ReportProgress(log.LogMessage(null, "No Analysis Active."));
            }
        }

        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
        }
    }
}
