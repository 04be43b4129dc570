using System;
using System.Linq;
using HUMS.Configuration;
using HUMS.ErrorLog;

namespace HUMS.ObcuCommand
{
	/// <summary>
	/// Run all command scripts one after another as fast as possible. Used
	/// on demand from GUI code like button presses
	/// </summary>
    public class CommandScriptControl
    {
		CommandProcessor CmdProc;
		CommandProgressReporter CommandProgress;
        /// <summary>
        /// Kept across calls, so RunAllScriptsTimed remembers last run times and results from
        /// earlier passes for the life of this object.
        /// </summary>
        CommandScriptStatusList scriptStatusList = new CommandScriptStatusList();
        /// <summary>
        /// Stays empty until SetComPort is called, and that empty value is what gets passed on to
        /// CmdProc.
        /// </summary>
        string selectedSerialChannel = string.Empty;
        HUMS_ErrorLog log = new HUMS_ErrorLog();

        public CommandScriptControl(CommandProgressReporter Progress)
        {
            CommandProgress = Progress;
            CmdProc = new CommandProcessor(Progress, null);
        }

        public void SetComPort(string port)
        {
            selectedSerialChannel = port;
        }

        /// <summary>
        /// Loop through all scripts in the configuration without regard to when last run or 
        /// if prerequisite scripts succeeded
        /// </summary>
        public void RunAllScripts()
        {
            try
            {
                if (!ObcuDeviceConfiguration.Loaded)
                {
                    if (CommandProgress != null)
                    {
                        CommandProgress.ReportProgress(log.LogMessage(null, "No Device Configuration found."));
                    }

                    // no configuration to process
                    return;
                }

                AcquisitionScriptList scriptList = ObcuDeviceConfiguration.GetAllOBCUCommandScripts();
                // An empty list is only reported and not returned from; the loop below then runs
                // zero times.
                if (scriptList.Count == 0)
                {
                    if (CommandProgress != null)
                    {
                        CommandProgress.ReportProgress(log.LogMessage(null, "No Scripts are in the Configuration."));
                    }
                }

                // What is 'now'
                DateTime timestamp = DateTime.UtcNow;

                // Set up CmdProc 
                CmdProc.SetComPort(selectedSerialChannel);

                // Process all OBCU Command scripts in the Configuration
                foreach (AcquisitionScript script in scriptList)
                {
                    bool processedOk = CmdProc.RunScript(script, timestamp);
                }
            }
            catch (Exception ex)
            {
                // The try wraps the whole loop, so an exception from one script skips every script
                // after it in this pass.
                log.LogMessage(ex, "Exception during Script processing");
            }
        }

        /// <summary>
        /// Process all command scripts with respect to when last run and when last one was run
        /// this is used by the background thread of the GUI code
        /// </summary>
        public void RunAllScriptsTimed()
        {
            try
            {
                if (!ObcuDeviceConfiguration.Loaded)
                {
                    if (CommandProgress != null)
                    {
                        CommandProgress.ReportProgress(log.LogMessage(null, "No Device Configuration found."));
                    }

                    // no configuration to process
                    return;
                }

                AcquisitionScriptList scriptList = ObcuDeviceConfiguration.GetAllOBCUCommandScripts();
                if (scriptList.Count == 0)
                {
                    if (CommandProgress != null)
                    {
                        CommandProgress.ReportProgress(log.LogMessage(null, "No Scripts are in the Configuration."));
                    }
                }

                // What is 'now'
                DateTime timestamp = DateTime.UtcNow;

                // Set up CmdProc 
                CmdProc.SetComPort(selectedSerialChannel);

                // Process all OBCU Command scripts in the Configuration
                foreach (AcquisitionScript script in scriptList)
                {
                    // Process if ready
                    bool processScript = true; ;

                    // make sure script is in our list
                    if (!scriptStatusList.ContainsKey(script.scriptIndex))
                    {
                        // New entries start with lastRunTime at DateTime.MinValue, which
                        // ScriptReadyToRun treats as never run, so a new script runs on its first
                        // pass.
                        scriptStatusList.Add(script.scriptIndex, new CommandScriptStatus(script.scriptIndex));
                    }
                    // Must follow the Add above: ScriptReadyToRun returns false for an index not
                    // in the list.
                    processScript = scriptStatusList.ScriptReadyToRun(script, timestamp);
                    if (processScript)
                    {
                        bool processedOk = CmdProc.RunScript(script, timestamp);

                        // A failed run leaves lastRunTime unchanged, so the script is tried again
                        // on the next pass. lastSucceeded is not cleared, so scripts that depend
                        // on it still see any earlier success.
                        if (processedOk)
                        {
                            scriptStatusList.SetLastSucceeded(script.scriptIndex, true);
							scriptStatusList.SetLastRunTime(script.scriptIndex, timestamp);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // As above, an exception ends this pass and the remaining scripts wait for the
                // next call.
                log.LogMessage(ex, "ExceptionTrap", "during OBCU script processing");
            }
        }
    }
}
