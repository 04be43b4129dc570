/*
 * Checks a ping response against the bytes that were sent. With no parameters any response data
 * counts as a failure, and with parameters the response must match them byte for byte in the same
 * length. The status is only ever lowered from Success to Fail and never raised.
 */
using HUMS.Configuration;
using System;

namespace HUMS.ObcuCommand
{
    public class PingResult : IResponseProcessor
    {
        private CommandProgressReporter _progress;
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
                // With no parameter sent, only an empty response counts as a valid echo.
                if (cmd.cmdParam == null)
                {
                    // ping except for none, so error
                    if (cmd.response.Length != 0)
                    {
                        // error
                        cmd.status = Command.ResponseStatus.Fail;
                    }
                }
                else
                {
                    // A length mismatch fails before any bytes are compared, so a response of 3
                    // bytes to a 4-byte parameter fails without a loop.
                    if (cmd.response.Length != cmd.cmdParam.Length)
                    {
                        cmd.status = Command.ResponseStatus.Fail;
                    }
                    else
                    {
                        // The first differing byte sets Fail and ends the comparison.
                        for (int i = 0; i < cmd.cmdParam.Length; i++)
                        {
                            if (cmd.response[i] != cmd.cmdParam[i])
                            {
                                cmd.status = Command.ResponseStatus.Fail;
                                break;
                            }
                        }
                    }
                }
            }
        }

        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
        }
    }
}
