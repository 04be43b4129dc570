/*
 * Reads the device's configuration-string response as text and shows it to the user. On a
 * successful status, each response byte becomes one character, and a line break is put before
 * every '<' so each tag starts its own line. The result goes out through the optional progress
 * reporter. Cleanup has no work to do.
 */
using System;
using System.Linq;
using System.Text;
using HUMS.ErrorLog;
using HUMS.ObcuCommunication;
using HUMS.Configuration;
using HUMS.ObcuDeviceDescription;

namespace HUMS.ObcuCommand
{
    class ConfigResult : IResponseProcessor
    {
        /// <summary>
        /// Implement properties
        /// </summary>
        CommandProgressReporter _progress = null;
        public override CommandProgressReporter Progress
        {
            get { return _progress; }
            set { _progress = value; }
        }
        /// <summary>
        /// With no reporter assigned, messages are silently dropped rather than raising an error.
        /// </summary>
        void ReportProgress(string msg) { if (_progress != null) _progress.ReportProgress(msg); }

        SelectedDeviceHandler _AutoSetIDHandler = null;
        public override SelectedDeviceHandler AutoSetIDHandler
        {
            get { return _AutoSetIDHandler; }
            set { _AutoSetIDHandler = value; }
        }

        /// <summary>
        /// Processes the Response to CONFIG command - display the configuration string returned
        /// </summary>
        /// <param name="cts"></param>
        /// <param name="cmd"></param>
        public override void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            // Any other status returns without reporting anything, not even the heading line.
            if (cmd.status != Command.ResponseStatus.Success)
            {
                // Didn't get the expected response; nothing we can do
                return;
            }

            System.Text.StringBuilder strBld = new System.Text.StringBuilder(cmd.response.Length);

            char[] convStr = new char[cmd.response.Length];
            for (int i = 0; i < cmd.response.Length; ++i)
            {
                // Convert.ToChar maps each byte value to the character with the same code, so one
                // byte always yields exactly one character.
                convStr[i] = Convert.ToChar(cmd.response[i]);
            }
            ReportProgress("The loaded configuration string is:");

            strBld.Append(convStr);
            // For example "<a>1<b>2" becomes "\r\n<a>1\r\n<b>2", so the printed text begins with
            // an empty line.
            strBld.Replace("<", "\r\n<");
            ReportProgress(strBld.ToString());
        }

        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            // nothing to do
        }
    }
}
