/*
 * Runs host commands against an OBCU device: it stores identity and serial-number settings, or
 * runs device command scripts over a chosen serial channel, and reports progress and results
 * through a CommandProgressReporter. DoCommand picks a handler by command code. The settings
 * handlers read their parameters through ValidateIncomingParameter and report right away, while
 * script and probe commands run on a pool thread or a dedicated thread. The two continuous modes
 * share ContinuousScriptThread and AbortContinuousScriptThread, which start and stop their loops.
 * Every outcome goes through ReportResult, which logs a message and marks the event as the last
 * one for that command.
 */
using System;
using System.Threading;
using HUMS.Configuration;
using HUMS.ErrorLog;

namespace HUMS.ObcuCommand
{
    public class ObcuCommandProcessor
    {
        /// <summary>
        /// Event Handler for Notifying the Object User of Command Status.
        /// </summary>
        public CommandProgressReporter CommandProgress;

        /// <summary>
        /// Thread to track continuous script processing.
        /// </summary>
        private volatile Thread ContinuousScriptThread = null;
        /// <summary>
        /// Written by the command thread and read by the worker loop before each pass; volatile
        /// makes a stop request visible to the running loop without locking.
        /// </summary>
        private volatile bool AbortContinuousScriptThread = false;
        /// <summary>
        /// Captured as the thread argument when script or probe work starts, so a later SetComPort
        /// does not change work already started.
        /// </summary>
        private string selectedSerialChannel = string.Empty;

        /// <summary>
        /// Error log.
        /// </summary>
        HUMS_ErrorLog log = new HUMS_ErrorLog();

        /// <summary>
        /// Constructor for Command Processor class.
        /// </summary>
        /// <param name="Progress"></param>
        public ObcuCommandProcessor(CommandProgressReporter Progress)
        {
            // May be null; both reporting helpers check for null and then report nothing.
            CommandProgress = Progress;
        }

        public void SetComPort(string port)
        {
            selectedSerialChannel = port;
        }

        /// <summary>
        /// Command Dispatch Method.
        /// </summary>
        /// 
        public void DoCommand(MetaCommandCode command, CmdProcParameterList cmdparam)
        {
            // A code not listed here does nothing and produces no progress or result event.
            switch (command)
            {
                case MetaCommandCode.SetOBCUIdentity:
                    DoSetIdentity(cmdparam);
                    break;
                case MetaCommandCode.SetSerialNumber:
                    DoSetSerialNumber(cmdparam);
                    break;
                case MetaCommandCode.ForceOBCUScripts:
                    DoForceRunScripts();
                    break;
                case MetaCommandCode.ForceOBCUScriptsContinuous:
                    DoForceRunScriptsContinuous(cmdparam);
                    break;
                case MetaCommandCode.ForceOBCUScriptsContinuousTimed:
                    DoForceRunScriptsContinuousTimed(cmdparam);
                    break;
                case MetaCommandCode.ObcuProbeSensorId:
                    DoProbeSensorId();
                    break;
            }
        }

        #region Comand Functions

        private void DoSetIdentity(CmdProcParameterList cmdparam)
        {
            string idstring = string.Empty;
            string checksum = string.Empty;
            CmdProcParameterItem inParam = null;
            CmdProcParameterItem inChksum = null;

            try
            {
                // Identity and checksum come from keys 1 and 2. The command name passed is empty,
                // so an error message names only the parameter.
                inParam = ValidateIncomingParameter(1, string.Empty, ref cmdparam);
                inChksum = ValidateIncomingParameter(2, string.Empty, ref cmdparam);

                // A value that is not a string throws InvalidCastException here, which the catch
                // below reports as a failed command.
                idstring = (string)inParam.paramValue;
                checksum = (string)inChksum.paramValue;

                ObcuIdentityConfiguration.Add(new ObcuIdentity(idstring, checksum));
                this.ReportResult("Set OBCU Identity", true, null);
            }
            catch (Exception ex)
            {
                this.ReportResult("Set OBCU Identity", false, ex);
            }
        }

        private void DoSetSerialNumber(CmdProcParameterList cmdparam)
        {
            string serialstring = string.Empty;
            CmdProcParameterItem inParam = null;

            try
            {
                inParam = ValidateIncomingParameter(1, string.Empty, ref cmdparam);
                serialstring = (string)inParam.paramValue;

                ObcuSerialNumberConfiguration.Add(new ObcuSerialNumber(serialstring));
                this.ReportResult("Set OBCU Serial Number", true, null);
            }
            catch (Exception ex)
            {
                this.ReportResult("Set OBCU Serial Number", false, ex);
            }


        }

        private void DoForceRunScripts()
        {
            // Returns at once; the result is reported later from a thread-pool thread.
            System.Threading.ThreadPool.QueueUserWorkItem(CmdScriptWorker, selectedSerialChannel);
        }

        /// <summary>
        /// Command Worker Thread.
        /// </summary>
        /// <param name="state"></param>
        private void CmdScriptWorker(object state)
        {
            this.ReportProgress("Starting Command Scripts");
            try
            {
                // A new script controller is built for each run, so nothing carries over between
                // forced runs.
                CommandScriptControl scriptCtrl = new CommandScriptControl(CommandProgress);
                scriptCtrl.SetComPort((string)state);
                scriptCtrl.RunAllScripts();
                ReportResult("Run Command Scripts", true, null);
            }
            catch (Exception ex)
            {
                ReportResult("Run Command Scripts", false, ex);

            }
        }

        private void DoForceRunScriptsContinuous(CmdProcParameterList cmdparam)
        {

            uint runScripts = 0;
            try
            {
                CmdProcParameterItem scriptsRunning = ValidateIncomingParameter(1, string.Empty, ref cmdparam);
                // This is an unboxing cast, so the value must be a boxed uint; a boxed int, even
                // 1, throws InvalidCastException and is reported as a failure. A value of 1 starts
                // the loop, and any other value, such as 0, stops it.
                runScripts = (uint)scriptsRunning.paramValue;
            }
            catch (Exception ex)
            {
                ReportResult("Run Command Scripts", false, ex);
                return;
            }

            if (runScripts == 1)
            {

                // A start request is ignored without any report while a continuous thread is still
                // recorded, including one started by the timed command.
                if (ContinuousScriptThread == null)
                {
                    AbortContinuousScriptThread = false;
                    ContinuousScriptThread = new Thread(new ParameterizedThreadStart(CmdScriptContWorker));
                    ContinuousScriptThread.Start(selectedSerialChannel);
                }
            }
            else
            {
                if (ContinuousScriptThread != null)
                {
                    ReportProgress("Aborting...");
                    ReportProgress("Wait for the last script to complete.");


                    // This does not interrupt the worker or wait for it. The loop ends at its next
                    // check, after the current RunAllScripts call and up to 5 seconds of sleep.
                    // This path sends only progress messages, not a result.
                    AbortContinuousScriptThread = true;
                    ContinuousScriptThread = null;
                }
            }  
        }

        /// <summary>
        /// Command Worker Thread.
        /// </summary>
        /// <param name="state"></param>
        private void CmdScriptContWorker(object state)
        {
            CommandScriptControl scriptCtrl = new CommandScriptControl(CommandProgress);
            scriptCtrl.SetComPort((string)state);

            ReportProgress("Starting Command Scripts - Continuous Mode");

            try
            {
                // Both conditions are checked. If a stop is followed by a new start before this
                // loop wakes, the new start resets the abort flag to false, but the field then
                // holds the new thread, so this older loop still ends.
                while (!AbortContinuousScriptThread && ContinuousScriptThread == Thread.CurrentThread)
                {
                    scriptCtrl.RunAllScripts();
                    ReportResult("Run Command Scripts", true, null);
                    // Five seconds between passes; a stop request is noticed only after this
                    // sleep.
                    Thread.Sleep(5000);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop but leaves ContinuousScriptThread set. Later start
                // requests are then ignored until a stop request clears the field.
                ReportResult("Run Command Scripts", false, ex);

            }
        }

        private void DoForceRunScriptsContinuousTimed(CmdProcParameterList cmdparam)
        {
            uint runScripts = 0;
            try
            {
                CmdProcParameterItem scriptsRunning = ValidateIncomingParameter(1, string.Empty, ref cmdparam);
                runScripts = (uint)scriptsRunning.paramValue;
            }
            catch (Exception ex)
            {
                ReportResult("Run Command Scripts", false, ex);
                return;
            }

            if (runScripts == 1)
            {

                if (ContinuousScriptThread == null)
                {
                    AbortContinuousScriptThread = false;
                    // Shares the same thread field as the untimed mode, so a stop sent through
                    // either command ends whichever loop is running.
                    ContinuousScriptThread = new Thread(new ParameterizedThreadStart(CmdScriptContWorkerTimed));
                    ContinuousScriptThread.Start(selectedSerialChannel);
                }
            }
            else
            {
                if (ContinuousScriptThread != null)
                {
                    ReportProgress("Aborting...");
                    ReportProgress("Wait for the last script to complete.");


                    AbortContinuousScriptThread = true;
                    ContinuousScriptThread = null;
                    // Completion is reported when the stop is requested, before the worker
                    // finishes its current pass.
                    ReportResult("Run Command Scripts", true, null);
                }
            }
        }

        /// <summary>
        /// Command Worker Thread.
        /// </summary>
        /// <param name="state"></param>
        private void CmdScriptContWorkerTimed(object state)
        {
            CommandScriptControl scriptCtrl = new CommandScriptControl(CommandProgress);
            scriptCtrl.SetComPort((string)state);

            ReportProgress("Starting Command Scripts - Timed Continuous Mode");

            try
            {
                while (!AbortContinuousScriptThread && ContinuousScriptThread == Thread.CurrentThread)
                {
                    scriptCtrl.RunAllScriptsTimed();
                    ReportResult("Run Command Scripts", true, null);
                    // One minute between timed passes; a stop takes effect only after this sleep
                    // ends.
                    Thread.Sleep(60000);
                }
            }
            catch (Exception ex)
            {
                ReportResult("Run Command Scripts", false, ex);
            }
        }

        private void DoProbeSensorId()
        {
            // The channel value is captured now, as with the forced script run.
            System.Threading.ThreadPool.QueueUserWorkItem(CmdSensorProbeWorker, selectedSerialChannel);
        }

        private void CmdSensorProbeWorker(object state)
        {
            this.ReportProgress("Start Sensor ID Probe");

            try
            {
                ReportResult("Sensor ID Probe Command", true, null);
                return;
            }
            catch (Exception ex)
            {
                ReportResult("Sensor ID Probe Command", false, ex);
            }

        }

        #endregion

        #region Common Helper Methods
        /// <summary>
        /// Host Progress Reporter.
        /// </summary>
        /// <param name="msg"></param>
        private void ReportProgress(string msg)
        {

            // With no reporter attached, the message is dropped.
            if (CommandProgress != null)
            {
                CommandProgressEventArgs e = new CommandProgressEventArgs();
                e.progressResult = CommandProgressType.CommandInProgress;
                e.Message = msg;
                CommandProgress.ReportProgress(this, e);
            }
        }

        /// <summary>
        /// Host Result Reporter.
        /// </summary>
        /// <param name="cmdName"></param>
        /// <param name="success"></param>
        /// <param name="ex"></param>
        private void ReportResult(string cmdName, bool success, Exception ex)
        {

            if (CommandProgress != null)
            {
                CommandProgressEventArgs e = new CommandProgressEventArgs();
                e.LastCommand = true;   // On any result we consider the command closed from further reporting.

                string logmsg;
                if (success)
                {
                    // The placeholders are filled by LogMessage from the arguments given below:
                    // the command name, then the literal "OBCU".
                    logmsg = "{0} Command Completed for device on CAM ID {1}.";
                    e.progressResult = CommandProgressType.CommandComplete;
                }
                else
                {
                    logmsg = "{0} Command Failed for device on CAM ID {1}.";
                    e.progressResult = CommandProgressType.CommandFailed;
                }

                if (ex != null)
                {
                    e.Message = log.LogMessage(ex, logmsg, cmdName, "OBCU");
                }
                else
                {
                    e.Message = log.LogMessage(null, logmsg, cmdName, "OBCU");
                }
                // Called on whichever thread produced the result: the caller's thread for settings
                // commands, and a pool or worker thread for script commands.
                CommandProgress.ReportProgress(this, e);
            }
        }



        /// <summary>
        /// Method for validating device incoming parameters.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="cmdName"></param>
        /// <param name="cmdparams"></param>
        private CmdProcParameterItem ValidateIncomingParameter(int key, string cmdName, ref CmdProcParameterList cmdparams)
        {
            bool validate = true;
            string paramName = string.Empty;
            CmdProcParameterItem ret = null;

            // A missing key and a null value both count as invalid. For example, if key 2 is
            // absent, paramName stays empty and the message reads "Parameter '' for Command '' not
            // found." when called from DoSetIdentity.
            if (cmdparams.ContainsKey(key))
            {
                ret = cmdparams[key];
                paramName = ret.name;

                if (ret.paramValue == null)
                {
                    validate = false;
                }
            }
            else
            {
                validate = false;
            }

            if (validate == false)
            {
                // Each caller catches this exception and turns it into a failed result through
                // ReportResult.
                throw new ApplicationException(log.LogMessage(null, "Parameter '{0}' for Command '{1}' not found.", paramName, cmdName));
            }

            return ret;
        }
        #endregion

    }
}
