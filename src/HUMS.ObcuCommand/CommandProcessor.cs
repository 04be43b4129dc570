/*
 * Turns user commands, acquisition scripts and interactive calibration or programming procedures
 * into numbered lists of OBCU bus commands, and runs them on a background thread that talks to
 * devices over cached serial links. Public entry points fill a CmdProcCommandList keyed from 1
 * using the private Build helpers. They wrap it in a CommandThreadState, set the static
 * ActiveThread flag and start one of several worker methods. A worker sends each frame and waits
 * on commandResponseSync until ReceiveComplete signals a full reply, a timeout or an error. It
 * then hands the reply to the command's result processor and reports through CommandProgress.
 * Script runners block until the worker sets commandCompleteSync; most other entry points refuse
 * to start while ActiveThread is set.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using HUMS.ErrorLog;
using HUMS.ObcuCommunication;
using HUMS.Common;
using HUMS.Configuration;
using HUMS.ObcuDeviceDescription;
using HUMS.SignalGeneratorConnect;


namespace HUMS.ObcuCommand
{
    /// <summary>
    /// Holds the link settings used when command lists are built: the bit-rate selector, the manual
    /// port override and the progress reporter. The static worker bookkeeping is shared by every
    /// instance. Builders only queue commands; nothing reaches the bus until a worker thread walks
    /// the list and sends each frame.
    /// </summary>
    public class CommandProcessor
    {
        /// <summary>
        /// Receives every progress, completion and abort event from the workers and is also handed
        /// to each result processor. All reporting helpers check it for null first, so a processor
        /// created without a reporter runs silently instead of failing.
        /// </summary>
        private CommandProgressReporter CommandProgress;
        /// <summary>
        /// Bit-rate selector read by AddCommandChannel while lists are built: 0 selects
        /// DefaultBaudRate and any other value selects FastBaudRate. SendCommand flips it after
        /// queuing a ChangeSpeed request. The speed-change frame is therefore bound to the old
        /// rate, and only lists built afterwards use the new one.
        /// </summary>
        int SelectedBaudRate = 0;

        /// <summary>
        /// When not empty, AddCommandChannel sends every newly built command on this port name
        /// instead of the channel configured for the device. SetComPort sets it; lists that were
        /// already built keep the port they captured.
        /// </summary>
        private string selectedSerialChannel = string.Empty;

        /// <summary>
        /// Passed to SetCamIdResult processors on set-address and reset-to-zero frames, so the
        /// owner can be told about the address a device reports.
        /// </summary>
        private SelectedDeviceHandler autoSetIDHandler;
        /// <summary>
        /// Static, so the busy check covers every CommandProcessor instance. The guarded entry
        /// points throw ApplicationException while it is true. Each worker clears it as one of its
        /// last steps, and AbortCommand clears it after stopping the thread.
        /// </summary>
        static bool ActiveThread = false;
        /// <summary>
        /// The running worker thread, also static. CommandWorker raises its priority through this
        /// field, so every starter assigns it before calling Start.
        /// </summary>
        static Thread ActiveCommandThread = null;

        /// <summary>
        /// The two bit rates AddCommandChannel chooses from. The per-device rate returned by
        /// configuration is always replaced by one of them.
        /// </summary>
        private const int DefaultBaudRate = 500000;
        private const int FastBaudRate = 1000000;
        private const string DefaultSerialChannel = "COM3";
        /// <summary>
        /// Source address written into every outgoing frame. ReceiveComplete also passes it to
        /// ExtractResponse to identify replies meant for this host.
        /// </summary>
        private const ushort defaultSourceAddress = 0xF000;

        // Auto sensor programming process variables
        public bool resetToZero = false;
        /// <summary>
        /// When true the sensor probe walks addresses upward from 0; when false it walks the fixed
        /// candidate list in CommandWorkerProbeSensorId. ProbeForSensorId sets it, together with
        /// resetToZero, just before the worker starts, and the worker reads both from its own
        /// thread.
        /// </summary>
        public bool sensorProbeAll = false;
        /// <summary>
        /// Device type name combined with the bootloader's hardware target in HWConfiguration to
        /// choose the firmware target during automatic programming. AutoProgramSensorProcess sets
        /// it before the worker starts.
        /// </summary>
        public string deviceTypeProgramming = "";
        /// <summary>
        /// When true, automatic programming writes a tuning factor of 1.0 into the new identity.
        /// Otherwise it writes back the factor read from the device's current identity.
        /// </summary>
        public bool resetTuningFactor = false;
        /// <summary>
        /// This flag and setSlewRateSlow become one byte each (1 or 0 from BitConverter) in the
        /// identity record written during automatic programming.
        /// </summary>
        public bool terminateSensor = false;
        public bool setSlewRateSlow = false;

        /// <summary>
        /// Records messages and returns the formatted text. That return value is why its result is
        /// reused directly as exception and progress text throughout the class.
        /// </summary>
        private HUMS.ErrorLog.HUMS_ErrorLog log = new HUMS.ErrorLog.HUMS_ErrorLog();
        /// <summary>
        /// Stores the progress reporter and the CAM ID handler. No serial port is opened here;
        /// ports are fetched from SerialPortCache as commands are built.
        /// </summary>
        public CommandProcessor(CommandProgressReporter Progress, SelectedDeviceHandler autoSetIDHandlerParam)
        {
            CommandProgress = Progress;
            autoSetIDHandler = autoSetIDHandlerParam;
        }

        /// <summary>
        /// Stops the running worker. Thread.Abort raises ThreadAbortException inside it; the
        /// worker's catch resets the abort, reports a user abort, frees its ports and clears
        /// ActiveThread. Join gives that at most 100 ms, after which the static state is cleared
        /// here anyway. Nothing happens when ActiveThread is false or no thread is recorded.
        /// </summary>
        public void AbortCommand()
        {
            if (ActiveThread == true)
            {
                if (ActiveCommandThread != null)
                {
                    ActiveCommandThread.Abort();
                    ActiveCommandThread.Join(100);
                    ActiveCommandThread = null;
                    ActiveThread = false;
                }
            }
        }

        /// <summary>
        /// Sets the manual port override for all commands built afterwards; passing an empty string
        /// returns to the configured channels.
        /// </summary>
        public void SetComPort(String port)
        {
            this.selectedSerialChannel = port;
        }

        /// <summary>
        /// Runs the high-speed tuning calculation on the calling thread over UP and DOWN data
        /// captured earlier, with the two temperatures and an optional orientation check, and
        /// returns the computed factor. No bus traffic is involved, and the processor's busy flag
        /// is neither checked nor set.
        /// </summary>
        public double HssuCal(float upTemp, float downTemp, bool checkOrientation)
        {
            Hssu_calibration hssuCal = new Hssu_calibration();
            hssuCal.Progress = this.CommandProgress;
            hssuCal.ProcessFiles(upTemp, downTemp, checkOrientation);
            return (hssuCal.GetTuningFactor());

        }

        /// <summary>
        /// Expands one user command into its command list and starts a worker without waiting. The
        /// continuous worker is used only when BuildExpandedCommandList reports a repeating
        /// GetAnalysisData request; every other list runs once on CommandWorker. Throws
        /// ApplicationException while another command runs. Exceptions from the builders, such as
        /// missing parameters or unreadable files, reach the caller before any thread starts.
        /// </summary>
        public void SendCommand(ushort devid, string name, MetaCommandCode command, CmdProcParameterList cmdparam)
        {
            CmdProcCommandList commands = new CmdProcCommandList();

            if (ActiveThread)
            {
                throw (new ApplicationException(log.LogMessage(null, "A Command is in progress.")));
            }

            // Keys start at 1 and cmdCount always holds the next free key. Workers walk keys 1 to
            // Count, so lists must stay dense from 1.
            int cmdCount = 1;
            bool cont = BuildExpandedCommandList(devid, name, command, cmdparam, ref commands, ref cmdCount);
            if (cmdCount > 0)
            {
                CommandThreadState CmdContext = new CommandThreadState();
                CmdContext.timestamp = DateTime.UtcNow;
                CmdContext.commands = commands;
                // Manual-reset event that the worker resets before each send. ReceiveComplete sets
                // it when a reply, timeout or error arrives.
                CmdContext.commandResponseSync = new EventWaitHandle(false, EventResetMode.ManualReset);
                // Null means no caller waits for completion; every worker checks for null before
                // signalling.
                CmdContext.commandCompleteSync = null;
                // Accumulates partial frames between receive events. ReceiveComplete treats
                // reaching its 8192-byte length as an overrun and empties it.
                CmdContext.threadReceiveBuffer = new byte[8192];
                CmdContext.threadReceiveCount = 0;

                // Set before the thread starts, so the flag is already true when the worker runs
                // and clears it on exit.
                ActiveThread = true;

                if (cont)
                {
                    ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorkerContinuous));
                }
                else
                {
                    ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorker));
                }

                ActiveCommandThread.Start(CmdContext);

                // if last command was a SET BAUDRATE, toggle the baud rate for the next command
                if (command == MetaCommandCode.ChangeSpeed)
                {
                    // The list above was already bound to the current rate, so only later lists
                    // use the toggled one. Two ChangeSpeed commands in a row return to the
                    // original rate.
                    if (SelectedBaudRate == 0)
                    {
                        SelectedBaudRate = 1;
                    }
                    else
                    {
                        SelectedBaudRate = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Pings every configured device except address 0 with a 1024-byte random payload and a
        /// 1000 ms pause after each ping. CommandWorkerContinuous repeats the round until
        /// AbortCommand or a send failure. Returns without starting anything when configuration
        /// lists no devices.
        /// </summary>
        public void RunContinuousPingTest ()
        {
            if (ActiveThread)
            {
                throw (new ApplicationException(log.LogMessage(null, "A Command is in progress.")));
            }

            DateTime requestTimestamp = DateTime.MinValue;
            CmdProcCommandList commands = new CmdProcCommandList();
            int cmdCount = 1;

            List<OBCU_Device> devices = ObcuDeviceConfiguration.GetDevices();
            if ((devices == null) || (devices.Count == 0))
                return;

            CmdProcParameterList parameters = new CmdProcParameterList();
            // One parameter list serves every device. BuildPingCommand only reads entry 1 and
            // draws a new 1024-byte random payload for each ping it builds.
            CmdProcParameterItem param = new CmdProcParameterItem("Ping Count", TypeCode.Int32, 1024);
            parameters.Add(1, param);

            foreach ( OBCU_Device dev in devices )
            {
                // Address 0 is skipped here, as in every other per-device loop in this class.
                if (dev.id == 0)
                    continue;

                BuildPingCommand(dev.id, "Continuous Ping", parameters, ref commands, ref cmdCount);
                AddDelayCommand(1000, ref commands, ref cmdCount);
            }

            CommandThreadState CmdContext = new CommandThreadState();
            CmdContext.timestamp = requestTimestamp;
            CmdContext.commands = commands;
            CmdContext.commandResponseSync = new EventWaitHandle(false, EventResetMode.ManualReset);
            CmdContext.commandCompleteSync = null;
            CmdContext.threadReceiveBuffer = new byte[8192];
            CmdContext.threadReceiveCount = 0;

            ActiveThread = true;
            ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorkerContinuous));
            ActiveCommandThread.Start(CmdContext);
        }

        /// <summary>
        /// Pings every device configured on one bus channel once, with 100 ms between consecutive
        /// pings, then reports 'Bus Ping Complete'. Entry 1 of cmdparam must hold the channel as an
        /// int from 1 to 3. A null value, an out-of-range channel or a channel with no devices is
        /// reported through EndCommand instead of throwing.
        /// </summary>
        public void RunBusPingTest(CmdProcParameterList cmdparam)
        {
            if (ActiveThread)
            {
                throw (new ApplicationException(log.LogMessage(null, "A Command is in progress.")));
            }

            DateTime requestTimestamp = DateTime.MinValue;
            CmdProcCommandList commands = new CmdProcCommandList();
            int cmdCount = 1;

            int channel = 0;
            CmdProcParameterItem parameter = cmdparam[1];
            if (parameter.paramValue != null)
            {
                // Unboxing to int means the entry must hold a boxed Int32; a long or string here
                // throws InvalidCastException.
                channel = ((int)parameter.paramValue);
                if ((channel > 0) && (channel < 4))
                {
                    List<ushort> devices = ObcuDeviceConfiguration.GetChannelDevices(channel);
                    if ((devices == null) || (devices.Count == 0))
                    {
                        EndCommand(String.Format("Error: No Devices present in configuration for channel {0}", channel));
                        return;
                    }

                    CmdProcParameterItem param = new CmdProcParameterItem("Ping Count", TypeCode.Int32, 1024);
                    // Entry 1 of the caller's list is overwritten with a ping count of 1024. After
                    // this call the list no longer holds the channel number, and BuildPingCommand
                    // reads the count from that same key.
                    cmdparam[1] = param;

                    for (int i = 0; i < devices.Count; i++ )
                    {
                        if (devices[i] == 0)
                            continue;

                        BuildPingCommand(devices[i], "Continuous Ping", cmdparam, ref commands, ref cmdCount);
                        // No pause follows the last device. Example: devices 10, 11 and 12 give
                        // ping, 100 ms, ping, 100 ms, ping.
                        if (i != devices.Count-1)
                        {
                            AddDelayCommand(100, ref commands, ref cmdCount);
                        }
                    }

                    CommandThreadState CmdContext = new CommandThreadState();
                    CmdContext.timestamp = requestTimestamp;
                    CmdContext.commands = commands;
                    CmdContext.commandResponseSync = new EventWaitHandle(false, EventResetMode.ManualReset);
                    CmdContext.commandCompleteSync = null;
                    CmdContext.threadReceiveBuffer = new byte[8192];
                    CmdContext.threadReceiveCount = 0;

                    ActiveThread = true;
                    ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorkerBusPing));
                    ActiveCommandThread.Start(CmdContext);
                }
                else
                {
                    EndCommand("Error: Channel must be between 1 and 3.");
                }
            }
            else
            {
                EndCommand("Error: No channel provided");
            }
        }

        /*
         * Probe Communication Link
         */
        public void ProbeForObcu(ushort devid)
        {
            // Sends a force-reprogram frame with a 1 s timeout, which
            // CommandWorkerProbeUntilSuccess repeats until the device answers, the send fails or
            // the user aborts. Unlike the other entry points, a busy processor or a build error is
            // caught here and reported as progress instead of reaching the caller.
            try
            {
                if (ActiveThread)
                {
                    throw (new ApplicationException(log.LogMessage(null, "A Command is in progress.")));
                }

                DateTime requestTimestamp = DateTime.MinValue;
                CmdProcCommandList commands = new CmdProcCommandList();
                int cmdCount = 1;

                BuildForceReprogramCommand(devid, ref commands, ref cmdCount);
                // The single frame sits at key 1. A 1 s timeout makes each unanswered attempt
                // return quickly so the next one follows at once.
                CmdProcCommand cmd = commands[1];
                cmd.responseTimeout = 1;

                CommandThreadState CmdContext = new CommandThreadState();
                CmdContext.timestamp = requestTimestamp;
                CmdContext.commands = commands;
                CmdContext.commandResponseSync = new EventWaitHandle(false, EventResetMode.ManualReset);
                CmdContext.commandCompleteSync = null;
                CmdContext.threadReceiveBuffer = new byte[8192];
                CmdContext.threadReceiveCount = 0;

                ActiveThread = true;
                ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorkerProbeUntilSuccess));
                ActiveCommandThread.Start(CmdContext);
            }
            catch (Exception e)
            {
                ReportProgress(log.LogMessage(e, "Script Execution Exception."));
            }
        }

        /// <summary>
        /// Starts a search for a sensor whose bus address is unknown. No list is prebuilt:
        /// CommandWorkerProbeSensorId builds and sends one ping per candidate address itself. The
        /// two options go into instance fields because the worker reads them there.
        /// </summary>
        public void ProbeForSensorId(bool resetToZero, bool probeAll)
        {
            if (ActiveThread)
            {
                throw (new ApplicationException(log.LogMessage(null, "A Command is in progress.")));
            }

            DateTime requestTimestamp = DateTime.MinValue;
            CommandThreadState CmdContext = new CommandThreadState();
            CmdContext.timestamp = requestTimestamp;
            CmdContext.commands = null;
            CmdContext.commandResponseSync = new EventWaitHandle(false, EventResetMode.ManualReset);
            CmdContext.commandCompleteSync = null;
            CmdContext.threadReceiveBuffer = new byte[8192];
            CmdContext.threadReceiveCount = 0;

            this.resetToZero = resetToZero;
            this.sensorProbeAll = probeAll;

            ActiveThread = true;
            ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorkerProbeSensorId));
            ActiveCommandThread.Start(CmdContext);
        }

        /// <summary>
        /// Starts the interactive analog calibration for one device. The address travels in
        /// CmdContext.devid because that worker builds and sends its own batches step by step.
        /// </summary>
        public void AnalogCalibrationProcess(ushort devid)
        {
            if (ActiveThread)
            {
                throw (new ApplicationException(log.LogMessage(null, "A Command is in progress.")));
            }

            CommandThreadState CmdContext = new CommandThreadState();
            CmdContext.timestamp = DateTime.UtcNow;
            CmdContext.commands = null;
            CmdContext.commandResponseSync = new EventWaitHandle(false, EventResetMode.ManualReset);
            CmdContext.commandCompleteSync = null;
            CmdContext.threadReceiveBuffer = new byte[8192];
            CmdContext.threadReceiveCount = 0;
            CmdContext.devid = devid;

            ActiveThread = true;
            ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorkerAnalogCalibration));
            ActiveCommandThread.Start(CmdContext);

        }

        /// <summary>
        /// Starts automatic firmware programming of one sensor. The device type name and the three
        /// identity options go into instance fields for CommandWorkerSensorProgram. The firmware
        /// file is chosen later from the hardware target the device itself reports.
        /// </summary>
        public void AutoProgramSensorProcess(ushort devid, string deviceName, bool resetTuningFactor, bool terminateSensor, bool setSlewRateSlow)
        {
            if (ActiveThread)
            {
                throw (new ApplicationException(log.LogMessage(null, "A Command is in progress.")));
            }

            CommandThreadState cmdContext = new CommandThreadState();
            cmdContext.timestamp = DateTime.UtcNow;
            cmdContext.commands = null;
            cmdContext.commandResponseSync = new EventWaitHandle(false, EventResetMode.ManualReset);
            cmdContext.commandCompleteSync = null;
            cmdContext.threadReceiveBuffer = new byte[8192];
            cmdContext.threadReceiveCount = 0;
            cmdContext.devid = devid;
            this.deviceTypeProgramming = deviceName;
            this.resetTuningFactor = resetTuningFactor;
            this.terminateSensor = terminateSensor;
            this.setSlewRateSlow = setSlewRateSlow;

            ActiveThread = true;
            ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorkerSensorProgram));
            ActiveCommandThread.Start(cmdContext);
        }

        /// <summary>
        /// Starts the interactive pre-potting test for a high-speed sensor. It captures UP and DOWN
        /// data, computes a tuning factor and only reports pass or fail; nothing is written to the
        /// device.
        /// </summary>
        public void HiSpeedPrePotTestProcess(ushort devid)
        {
            if (ActiveThread)
            {
                throw (new ApplicationException(log.LogMessage(null, "A Command is in progress.")));
            }

            CommandThreadState CmdContext = new CommandThreadState();
            CmdContext.timestamp = DateTime.UtcNow;
            CmdContext.commands = null;
            CmdContext.commandResponseSync = new EventWaitHandle(false, EventResetMode.ManualReset);
            CmdContext.commandCompleteSync = null;
            CmdContext.threadReceiveBuffer = new byte[8192];
            CmdContext.threadReceiveCount = 0;
            CmdContext.devid = devid;

            ActiveThread = true;
            ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorkerHiSpeedPrePotTest));
            ActiveCommandThread.Start(CmdContext);
        }

        /// <summary>
        /// Starts the interactive high-speed calibration. It captures UP and DOWN data and checks
        /// orientation; when the operator accepts, the calculated tuning factor is written into the
        /// device identity.
        /// </summary>
        public void HiSpeedCalibrationProcess(ushort devid)
        {
            if (ActiveThread)
            {
                throw (new ApplicationException(log.LogMessage(null, "A Command is in progress.")));
            }

            CommandThreadState CmdContext = new CommandThreadState();
            CmdContext.timestamp = DateTime.UtcNow;
            CmdContext.commands = null;
            CmdContext.commandResponseSync = new EventWaitHandle(false, EventResetMode.ManualReset);
            CmdContext.commandCompleteSync = null;
            CmdContext.threadReceiveBuffer = new byte[8192];
            CmdContext.threadReceiveCount = 0;
            CmdContext.devid = devid;

            ActiveThread = true;
            ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorkerHiSpeedCalibration));
            ActiveCommandThread.Start(CmdContext);
        }

        /*
         * RUN SCRIPT
         * 
         * Each called method represents a completely different script type with different requirements
         * and all methods have been written so that they can be run independently of each other (i.e.
         * you could run only the bit command in a script file if you wanted to.)
         */
        public bool RunScript(AcquisitionScript script, System.DateTime timestamp)
        {
            // Dispatches on the script action; any action other than ACQ, ACQ_NONSYNC and RAW
            // leaves the result false. Exceptions are turned into a false return here. These
            // include ApplicationException from sample-rate validation or a missing tach device,
            // and errors raised while the list is built.
            bool cmdStatus = false;

            try
            {
                if (script.scriptAction == ScriptActionTypes.ACQ)
                {
                    cmdStatus = RunAcqScript(script, timestamp, true);
                }
                else if (script.scriptAction == ScriptActionTypes.ACQ_NONSYNC)
                {
                    cmdStatus = RunAcqScript(script, timestamp, false);
                }
                else if (script.scriptAction == ScriptActionTypes.RAW)
                {
                    cmdStatus = RunRawScript(script, timestamp);
                }
            }
            catch (System.Exception)
            {
                cmdStatus = false;
            }

            return (cmdStatus);
        }

        /// <summary>
        /// Builds one list that configures every script device and starts a synchronized
        /// acquisition. It then polls status, reads tach data, runs analysis, fetches analysis
        /// results and reads events. The list runs on CommandWorker while the calling thread blocks
        /// until commandCompleteSync is set, and the return value is the worker's
        /// totalCommandStatus. requireTach makes a tach device mandatory and adds the tach status
        /// and data requests; without it, tach devices are configured and polled like any other.
        /// </summary>
        public bool RunAcqScript(AcquisitionScript script, System.DateTime timestamp, bool requireTach)
        {
            EventWaitHandle commandCompleteSync = new EventWaitHandle(false, EventResetMode.ManualReset);
            CmdProcCommandList commands = new CmdProcCommandList();
            int cmdCount = 1;

            // Throws before anything is built if a rate or sample count is out of range; the
            // exception leaves this method.
            ValidateSampleRates(script);

            ushort tachDevId = 0;
            // The first script entry acts as master: the broadcast frames (time, global assembly
            // configuration, acquisition start, analysis start) travel over its channel. It is
            // used even when its ID is 0.
            ushort masterDev = (ushort)(script.devices[0].deviceId);

            // Find tach device
            foreach (AcquisitionDevice device in script.devices)
            {
                if (device.deviceId == 0)
                    continue;

                // find tach
                if (ObcuDeviceConfiguration.DeviceType(device.deviceId) == OBCU_DeviceType.Tach)
                {
                    // With several tach devices the last one listed wins. Only that device gets
                    // the dedicated status and data requests and the devIsTach mark.
                    tachDevId = (ushort)device.deviceId;
                }
            }

            if (requireTach)
            {
                // tachDevId is unsigned, so this is true only for 0, the not-found value.
                if (tachDevId <= 0)
                {
                    throw (new ApplicationException(log.LogMessage(null, "No Tach Device in Script.")));
                }
            }

            // Time is broadcast first so every device shares one clock before acquiring. The 25 ms
            // pause exists because broadcasts get no reply to wait for.
            BuildSetTimeCommand(masterDev, ref commands, ref cmdCount);
            AddDelayCommand(25, ref commands, ref cmdCount);

            // A non-empty global assembly configuration is broadcast once and followed by 500 ms.
            // Otherwise each device gets its own assembly configuration with 50 ms after each.
            if (ObcuDeviceConfiguration.AssemblyConfig() != String.Empty)
            {
                BuildSetAssemblyConfigCommand(masterDev, ref commands, ref cmdCount);
                AddDelayCommand(500, ref commands, ref cmdCount);
            }
            else
            {
                foreach (AcquisitionDevice device in script.devices)
                {
                    if (device.deviceId == 0)
                        continue;

                    BuildSetDeviceAssemblyConfigCommand((ushort)device.deviceId, ref commands, ref cmdCount);
                    AddDelayCommand(50, ref commands, ref cmdCount);
                }
            }

            // Setup the devices, limit the commands based on sensor type
            foreach (AcquisitionDevice device in script.devices)
            {
                if (device.deviceId == 0)
                    continue;

                // Devices without a device configuration add nothing here, because
                // BuildSetDeviceConfigCommand returns early for a null or empty value.
                BuildSetDeviceConfigCommand((ushort)device.deviceId, ref commands, ref cmdCount);
            }

            // Longest sample time among the devices, at least 1 s, truncated to whole seconds by
            // the ushort cast. Example: devices sampling 2.5 s and 4 s give 4, so the wait after
            // the start broadcast is (4 + 1) * 1000 = 5000 ms.
            ushort maxTimeSeconds = 1;
            foreach (AcquisitionDevice device in script.devices)
            {
                if (device.deviceId == 0)
                    continue;

                CmdProcParameterList cmdparam = new CmdProcParameterList();

                // Entry 1 is the sample rate and entry 2 the sample time, both boxed as Single,
                // which is what BuildAcquisitionSetupCommand unboxes.
                CmdProcParameterItem param1 = new CmdProcParameterItem("", TypeCode.Single, device.sampleRate);
                cmdparam.Add(1, param1);

                CmdProcParameterItem param2 = new CmdProcParameterItem("", TypeCode.Single, device.sampleSeconds);
                cmdparam.Add(2, param2);

                BuildAcquisitionSetupCommand((ushort)device.deviceId, script.desc, cmdparam, ref commands, ref cmdCount);
                if ((ushort)device.sampleSeconds > maxTimeSeconds)
                {
                    maxTimeSeconds = (ushort)device.sampleSeconds;
                }
            }

            // One broadcast starts every configured device at once. The queued delay covers the
            // longest capture plus one second before any status is polled.
            BuildAcquisitionStartCommand(masterDev, ref commands, ref cmdCount);
            AddDelayCommand((maxTimeSeconds + 1) * 1000, ref commands, ref cmdCount);

            // check tach status first, it starts first, takes more time
            if (requireTach)
            {
                // Status polls are not forced failures, so a device that never reports ready does
                // not stop the remaining commands or change the returned status.
                BuildGetAcquisitionStatusCommand(tachDevId, false, ref commands, ref cmdCount);
            }
            AddDelayCommand(100, ref commands, ref cmdCount);

            foreach (AcquisitionDevice device in script.devices)
            {
                if (device.deviceId == 0)
                    continue;

                // don't check tach twice
                if (device.deviceId == tachDevId)
                    continue;

                BuildGetAcquisitionStatusCommand((ushort)device.deviceId, false, ref commands, ref cmdCount);
            }

            if (requireTach)
            {
                CmdProcParameterList cmdparam = new CmdProcParameterList();
                // Entry 1 false selects write format 0. forceTotalFailure true means a failed tach
                // read stops the rest of the list and makes the script return false.
                CmdProcParameterItem param1 = new CmdProcParameterItem("", TypeCode.Boolean, false);
                cmdparam.Add(1, param1);

                // can't store Tach data, will require too much memory, just process it
                BuildGetTachCommand(tachDevId, false, true, script.desc, cmdparam, ref commands, ref cmdCount);
            }

            // Analysis is started by broadcast and given a fixed 5000 ms before each device's
            // analysis status is polled.
            BuildAnalysisStartCommand(masterDev, ref commands, ref cmdCount);
            AddDelayCommand(5000, ref commands, ref cmdCount);

            foreach (AcquisitionDevice device in script.devices)
            {
                if (device.deviceId == 0)
                    continue;

                BuildGetAnalysisStatusCommand((ushort)device.deviceId, ref commands, ref cmdCount);

                CmdProcParameterList cmdparam = new CmdProcParameterList();
                // Entry 1 false asks for a single analysis data read rather than a continuous one.
                CmdProcParameterItem param1 = new CmdProcParameterItem("", TypeCode.Boolean, false);
                cmdparam.Add(1, param1);

                BuildGetAnalysisDataCommand((ushort)device.deviceId, script.desc, cmdparam, ref commands, ref cmdCount);
            }

            foreach (AcquisitionDevice device in script.devices)
            {
                if (device.deviceId == 0)
                    continue;

                // Get Events
                BuildGetEventsCommand((ushort)device.deviceId, ref commands, ref cmdCount);
            }

            // Marks every queued command addressed to the tach device. When no tach was found,
            // tachDevId stays 0.
            foreach (CmdProcCommand traverse in commands.Values)
            {
                if (traverse.devId == tachDevId)
                {
                    traverse.devIsTach = true;
                }
            }

            // The caller's timestamp is used, so every result of one script carries the same time.
            CommandThreadState CmdContext = new CommandThreadState();
            CmdContext.timestamp = timestamp;
            CmdContext.commands = commands;
            CmdContext.totalCommandStatus = false;
            CmdContext.commandResponseSync = new EventWaitHandle(false, EventResetMode.ManualReset);
            CmdContext.commandCompleteSync = commandCompleteSync;
            CmdContext.threadReceiveBuffer = new byte[8192];
            CmdContext.threadReceiveCount = 0;

            try
            {
                commandCompleteSync.Reset();
                ActiveThread = true;
                ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorker));
                ActiveCommandThread.Start(CmdContext);
                // No timeout: the call returns only when the worker's last step sets the event,
                // which happens after success, failure, exceptions and user aborts alike.
                commandCompleteSync.WaitOne();
                commandCompleteSync.Close();
            }
            catch (System.Exception e)
            {
                commandCompleteSync.Close();
                ReportProgress(log.LogMessage(e, "Script Exception: '{0}' : '{1}'.", script.scriptAction, script.desc));
                CmdContext.totalCommandStatus = false;
            }

            return (CmdContext.totalCommandStatus);
        }

        /// <summary>
        /// After a time broadcast, each device gets either a tach read (metadata plus zero-crossing
        /// data, stored) or a raw data read. The list runs on CommandWorker and the call blocks
        /// until it finishes. Returns the worker's overall status, or false when starting or
        /// waiting throws.
        /// </summary>
        public bool RunRawScript(AcquisitionScript script, System.DateTime timestamp)
        {
            EventWaitHandle commandCompleteSync = new EventWaitHandle(false, EventResetMode.ManualReset);
            CmdProcCommandList commands = new CmdProcCommandList();
            int cmdCount = 1;

            ushort devid = (ushort)(script.devices[0].deviceId);

            // The 'writefloat' tuning parameter, default false, selects the file output format for
            // both kinds of read.
            bool readFormat = ObcuDeviceConfiguration.GetTuningParameter("writefloat", false);

            BuildSetTimeCommand(devid, ref commands, ref cmdCount);

            foreach (AcquisitionDevice device in script.devices)
            {
                if (device.deviceId == 0)
                    continue;

                if (ObcuDeviceConfiguration.DeviceType(device.deviceId) == OBCU_DeviceType.Tach)
                {
                    CmdProcParameterList cmdparam = new CmdProcParameterList();
                    CmdProcParameterItem param1 = new CmdProcParameterItem("", TypeCode.Boolean, readFormat);
                    cmdparam.Add(1, param1);

                    BuildGetTachCommand((ushort)device.deviceId, true, false, script.desc, cmdparam, ref commands, ref cmdCount);
                }
                else
                {
                    CmdProcParameterList cmdparam = new CmdProcParameterList();
                    // Entry 1 true requests float data from the device (read format code 1); entry
                    // 2 carries the configured output format.
                    CmdProcParameterItem param1 = new CmdProcParameterItem("", TypeCode.Boolean, true);
                    cmdparam.Add(1, param1);

                    CmdProcParameterItem param2 = new CmdProcParameterItem("", TypeCode.Boolean, readFormat);
                    cmdparam.Add(2, param2);

                    BuildGetRawDataCommand((ushort)device.deviceId, script.desc, cmdparam, ref commands, ref cmdCount);
                }
            }

            CommandThreadState CmdContext = new CommandThreadState();
            CmdContext.timestamp = timestamp;
            CmdContext.commands = commands;
            CmdContext.totalCommandStatus = false;
            CmdContext.commandResponseSync = new EventWaitHandle(false, EventResetMode.ManualReset);
            CmdContext.commandCompleteSync = commandCompleteSync;
            CmdContext.threadReceiveBuffer = new byte[8192];
            CmdContext.threadReceiveCount = 0;

            try
            {
                commandCompleteSync.Reset();
                ActiveThread = true;
                ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorker));
                ActiveCommandThread.Start(CmdContext);
                commandCompleteSync.WaitOne();
                commandCompleteSync.Close();
            }
            catch (System.Exception e)
            {
                commandCompleteSync.Close();
                ReportProgress(log.LogMessage(e, "Script Exception: '{0}' : '{1}'.", script.scriptAction, script.desc));
                CmdContext.totalCommandStatus = false;
            }
            return (CmdContext.totalCommandStatus);
        }

        /// <summary>
        /// Runs the built-in test on every script device after a time broadcast: start test, 5 s
        /// pause, read the result. Blocks until the worker finishes and returns its overall status.
        /// Each device's configured type name picks the test type, the sensitivity is fixed at 23.0
        /// and the part-number flag is false.
        /// </summary>
        public bool RunBitScript(AcquisitionScript script, System.DateTime timestamp)
        {
            EventWaitHandle commandCompleteSync = new EventWaitHandle(false, EventResetMode.ManualReset);
            CmdProcCommandList commands = new CmdProcCommandList();
            int cmdCount = 1;

            ushort devid = (ushort)(script.devices[0].deviceId);

            BuildSetTimeCommand(devid, ref commands, ref cmdCount);

            foreach (AcquisitionDevice device in script.devices)
            {
                if (device.deviceId == 0)
                    continue;

                string deviceTypeName = ObcuDeviceConfiguration.DeviceType(device.deviceId).ToString();

                CmdProcParameterList cmdparam = new CmdProcParameterList();
                CmdProcParameterItem param1 = new CmdProcParameterItem("", TypeCode.String, deviceTypeName);
                cmdparam.Add(1, param1);

                // Being non-zero, this sensitivity keeps control flag 0x0020 set in
                // BuildStartBitCommand.
                CmdProcParameterItem param2 = new CmdProcParameterItem("", TypeCode.Single, 23.0f);
                cmdparam.Add(2, param2);

                CmdProcParameterItem param3 = new CmdProcParameterItem("", TypeCode.Boolean, false);
                cmdparam.Add(3, param3);

                BuildBitCommand((ushort)device.deviceId, script.desc, cmdparam, ref commands, ref cmdCount);
            }

            CommandThreadState CmdContext = new CommandThreadState();
            CmdContext.timestamp = timestamp;
            CmdContext.commands = commands;
            CmdContext.totalCommandStatus = false;
            CmdContext.commandResponseSync = new EventWaitHandle(false, EventResetMode.ManualReset);
            CmdContext.commandCompleteSync = commandCompleteSync;
            CmdContext.threadReceiveBuffer = new byte[8192];
            CmdContext.threadReceiveCount = 0;

            try
            {
                commandCompleteSync.Reset();
                ActiveThread = true;
                ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorker));
                ActiveCommandThread.Start(CmdContext);
                commandCompleteSync.WaitOne();
                commandCompleteSync.Close();

            }
            catch (System.Exception e)
            {
                commandCompleteSync.Close();
                ReportProgress(log.LogMessage(e, "Script Exception: '{0}' : '{1}'.", script.scriptAction, script.desc));
                CmdContext.totalCommandStatus = false;
            }

            return (CmdContext.totalCommandStatus);
        }

        /// <summary>
        /// Requests the three identity records from every configured device except address 0, with
        /// 100 ms after each device. Blocks until the worker signals completion. Returns true once
        /// the worker has started and finished; individual identity results appear only in progress
        /// events.
        /// </summary>
        public bool DescribeAllDevices()
        {
            CmdProcCommandList commands = new CmdProcCommandList();
            int cmdCount = 1;
            bool cmdStatus = false;

            DateTime requestTimestamp = DateTime.UtcNow;
            EventWaitHandle commandCompleteSync = new EventWaitHandle(false, EventResetMode.ManualReset);

            try
            {
                commandCompleteSync.Reset();

                List<ushort> devIds = ObcuDeviceConfiguration.GetDeviceIds();
                foreach (ushort id in devIds)
                {
                    if (id == 0)
                        continue;

                    BuildGetDeviceIdCommand(id, ref commands, ref cmdCount);
                    AddDelayCommand(100, ref commands, ref cmdCount);
                }


                CommandThreadState CmdContext = new CommandThreadState();
                CmdContext.timestamp = requestTimestamp;
                CmdContext.commands = commands;
                CmdContext.commandResponseSync = new EventWaitHandle(false, EventResetMode.ManualReset);
                CmdContext.commandCompleteSync = commandCompleteSync;
                CmdContext.threadReceiveBuffer = new byte[8192];
                CmdContext.threadReceiveCount = 0;

                ActiveThread = true;
                ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorker));
                ActiveCommandThread.Start(CmdContext);
                // Set as soon as the thread starts; the worker's overall status is not consulted
                // for this method's result.
                cmdStatus = true;

                commandCompleteSync.WaitOne();
                commandCompleteSync.Close();
            }
            catch (System.Exception e)
            {
                commandCompleteSync.Close();
                cmdStatus = false;
                ReportProgress(log.LogMessage(e, "Script Exception: 'DES' : 'Describe All Devices'."));
            }

            return (cmdStatus);
        }

        /// <summary>
        /// Checks every script device, including any with ID 0, before commands are built.
        /// High-speed accelerometers accept only the ten listed rates. For every device, rate times
        /// sample seconds must not exceed Command.MaxAllowedSensorSamples. The first offending
        /// device throws ApplicationException carrying the logged message.
        /// </summary>
        private void ValidateSampleRates(AcquisitionScript script)
        {
            foreach (AcquisitionDevice device in script.devices)
            {
                // check sample rate fields to see if all are allowable sample rates
                if (ObcuDeviceConfiguration.DeviceType(device.deviceId) == OBCU_DeviceType.HS_Accel)
                {
                    // only these sample rates are valid for high speed devices
                    if (device.sampleRate != 366 && device.sampleRate != 732 && device.sampleRate != 1465 && device.sampleRate != 2344 && device.sampleRate != 2930 && device.sampleRate != 5859 && device.sampleRate != 11719 && device.sampleRate != 23438 && device.sampleRate != 46875 && device.sampleRate != 93750)
                    {
                        throw (new ApplicationException(log.LogMessage(null, "Sample Rate '{0}' is invalid for Device on CAM ID '{1}'.", device.sampleRate, device.deviceId)));
                    }
                }

                // The product is formed in double and truncated to int. Example: 93750 Hz for 2 s
                // gives 187500; 366 Hz for 1.5 s gives 549.
                int totalSampleCount = (int)(device.sampleRate * (double)device.sampleSeconds);
                if (totalSampleCount > Command.MaxAllowedSensorSamples)
                {
                    throw (new ApplicationException(log.LogMessage(null, "Sample Count '{0}' is over limit '{1}' for device on CAM ID '{2}'.", totalSampleCount, Command.MaxAllowedSensorSamples, device.deviceId)));
                }
            }
        }

        /// <summary>
        /// Reprograms one device from a firmware file in one blocking list. Order: time broadcast,
        /// force reprogram, 1 s, first file chunk and flash, reprogram end, 1 s, then an identity
        /// read so the result shows the running version. Returns the worker's overall status, or
        /// false when building or running throws; that failure is logged but not sent as progress.
        /// </summary>
        public bool RunReprogramScript(ushort devid, string filepath)
        {
            bool cmdStatus = true;
            EventWaitHandle commandCompleteSync = new EventWaitHandle(false, EventResetMode.ManualReset);

            try
            {
                CmdProcCommandList commands = new CmdProcCommandList();
                int cmdCount = 1;

                BuildSetTimeCommand(devid, ref commands, ref cmdCount);
                BuildForceReprogramCommand(devid, ref commands, ref cmdCount);
                AddDelayCommand(1000, ref commands, ref cmdCount);

                CmdProcParameterList cmdparam = new CmdProcParameterList();
                CmdProcParameterItem param1 = new CmdProcParameterItem("", TypeCode.String, filepath);
                cmdparam.Add(1, param1);
                // The command name only feeds error messages, so an empty name is harmless here:
                // the path is always supplied as entry 1.
                BuildReprogramCommand(devid, String.Empty, cmdparam, ref commands, ref cmdCount);

                BuildEndReprogramCommand(devid, ref commands, ref cmdCount);
                AddDelayCommand(1000, ref commands, ref cmdCount);
                BuildGetDeviceIdCommand(devid, ref commands, ref cmdCount);

                CommandThreadState CmdContext = new CommandThreadState();
                CmdContext.timestamp = DateTime.UtcNow;
                CmdContext.commands = commands;
                CmdContext.commandResponseSync = new EventWaitHandle(false, EventResetMode.ManualReset);
                CmdContext.commandCompleteSync = commandCompleteSync;
                CmdContext.threadReceiveBuffer = new byte[8192];
                CmdContext.threadReceiveCount = 0;

                commandCompleteSync.Reset();
                ActiveThread = true;
                ActiveCommandThread = new Thread(new ParameterizedThreadStart(this.CommandWorker));
                ActiveCommandThread.Start(CmdContext);

                commandCompleteSync.WaitOne();
                commandCompleteSync.Close();
                cmdStatus = CmdContext.totalCommandStatus;
            }
            catch (System.Exception e)
            {
                commandCompleteSync.Close();
                cmdStatus = false;
                string message = string.Format("Exception programming device '{0}' with file '{1}'.", devid, filepath);
                log.LogMessage(e, "Script 'Reprogram' failed with Error '{0}'.", message);
            }

            return (cmdStatus);
        }

        /*
         * Building Command Lists
         */
        private bool BuildExpandedCommandList(ushort devid, string name, MetaCommandCode command, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            // Maps a MetaCommandCode to one or more queued commands. Returns true only for a
            // GetAnalysisData request whose entry 1 asks for continuous reads. Unknown codes add
            // nothing, and the caller still starts a worker, which finds an empty list and ends at
            // once. Builders read their own parameter keys through ValidateIncomingParameter and
            // throw when one is missing or null.
            bool cont = false;

            switch (command)
            {
                case MetaCommandCode.Ping:
                    BuildPingCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.ChangeSpeed:
                    BuildChangeSpeedCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.SetAddress:
                    BuildSetAddressCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.SetDestructiveMode:
                    BuildSetDestructiveCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.SetTime:
                    BuildSetTimeCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.SetInitialAddress:
                    BuildInitialSetAddressCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.ForceZeroAddress:
                    BuildZeroAddressCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.ForceAddress:
                    BuildForceAddressCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.DoBit:
                    BuildBitCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.GetBitStatus:
                    BuildGetStatusCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.DoSingleAcquisition:
                    BuildSingleAcquisitionCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.DoSingleAcquisitionTriax:
                    // The triax variant shares the single-acquisition sequence and its parameter
                    // keys.
                    BuildSingleAcquisitionCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.GetAcquisitionStatus:
                    BuildGetAcquisitionStatusCommand(devid, false, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.DoFullAcquisition:
                    BuildFullAcquisitionCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.DoDualTachAcquisition:
                    BuildDualTachAcquisitionCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.GetDualTachData:
                    BuildGetDualTachDataCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.DoSingleAnalysis:
                    BuildAnalysisStartCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.GetAnalysisStatus:
                    BuildGetAnalysisStatusCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.GetAnalysisData:
                    cont = BuildGetAnalysisDataCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    // A continuous read gets a 1000 ms pause so that each repetition of the list
                    // is spaced about one second apart.
                    if (cont)
                    {
                        AddDelayCommand(1000, ref commands, ref cmdCount);
                    }
                    break;
                case MetaCommandCode.GetRawData:
                    BuildGetRawDataCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.SetRawData:
                    BuildSetRawDataCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.GetTachometerData:
                    BuildGetTachCommand(devid, true, false, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.SetTachometerData:
                    BuildSetTachCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.SetConfiguration:
                    // Assembly configuration comes first (broadcast when a global one exists, per
                    // device otherwise), then 100 ms, then the device's own configuration if it
                    // has one.
                    if (ObcuDeviceConfiguration.AssemblyConfig() != String.Empty)
                    {
                        BuildSetAssemblyConfigCommand(devid, ref commands, ref cmdCount);
                    }
                    else
                    {
                        BuildSetDeviceAssemblyConfigCommand(devid, ref commands, ref cmdCount);
                    }
                    AddDelayCommand(100, ref commands, ref cmdCount);
                    BuildSetDeviceConfigCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.SetMpConfiguration:
                    BuildSetDeviceConfigMpCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.SetIndicator:
                    BuildSetIndicatorCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.GetConfiguration:
                    BuildGetConfigCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.SetDeviceIdentity:
                    BuildSetDeviceIdCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.GetDeviceIdentity:
                    BuildGetDeviceIdCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.ReprogramDevice:
                    BuildReprogramCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.EndBootReprogram:
                    BuildEndReprogramCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.ForceBootReprogram:
                    BuildForceReprogramCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.GetEventData:
                    BuildGetEventsCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.ProgramSensorKnownId:
                    BuildProgramKnownIdCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.ProgramSensorSetId:
                    BuildProgramWithIdCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                // Both program-with-ID codes build the same sequence from entries 1 to 6.
                case MetaCommandCode.ProgramSensorSetIdWithCode:
                    BuildProgramWithIdCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.SetupTachTrigger:
                    BuildSetupTachTriggerCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.ResetCamIdToZero:
                    // devid is not used: the reset frame and the confirming ping always go to
                    // address 0 over address 0's channel.
                    BuildResetCamIdToZeroCommand(ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.SetCalibrationData:
                    BuildSetCalDataCommand(devid, name, cmdparam, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.GetCalibrationData:
                    BuildGetCalDataCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.GetOldCalibrationData:
                    BuildGetOldCalDataCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.ResetAnalogCalibration:
                    BuildResetCalDataCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.AnalogInit:
                    // Same setup as SetConfiguration, preceded by a time broadcast and 100 ms.
                    BuildSetTimeCommand(devid, ref commands, ref cmdCount);
                    AddDelayCommand(100, ref commands, ref cmdCount);
                    if (ObcuDeviceConfiguration.AssemblyConfig() != String.Empty)
                    {
                        BuildSetAssemblyConfigCommand(devid, ref commands, ref cmdCount);
                    }
                    else
                    {
                        BuildSetDeviceAssemblyConfigCommand(devid, ref commands, ref cmdCount);
                    }
                    AddDelayCommand(100, ref commands, ref cmdCount);
                    BuildSetDeviceConfigCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.GetDebugData:
                    BuildGetDebugDataCommand(devid, ref commands, ref cmdCount);
                    break;
                case MetaCommandCode.GetTempData:
                    BuildGetTempDataCommand(devid, ref commands, ref cmdCount);
                    break;
                default:
                    break;
            }
            return (cont);
        }

        /// <summary>
        /// Binds a command to its serial link. The OBCU channel number and channel name come from
        /// configuration for devid. The manual override then replaces the name, and
        /// SelectedBaudRate always replaces the configured rate. The ReceiveComplete handler is
        /// attached only when GetSerialPort creates a new cache entry, so a cached port is never
        /// subscribed twice.
        /// </summary>
        private void AddCommandChannel(ushort devid, ref CmdProcCommand cmd)
        {
            string channel;
            int baudrate;
            uint obcuChannel;

            // The configured baud rate written here is overwritten below; only the two channel
            // values from this lookup survive.
            ObcuDeviceConfiguration.ChannelForDevice((uint)devid, out obcuChannel, out channel, out baudrate);

            if (this.selectedSerialChannel.Equals(String.Empty) == false)
            {
                // Use the manual channel
                channel = this.selectedSerialChannel;
            }

            if (SelectedBaudRate == 0)
            {
                baudrate = DefaultBaudRate;
            }
            else
            {
                baudrate = FastBaudRate;
            }

            // Checked before GetSerialPort, which adds the port to the cache; checked afterwards
            // it would always report cached and the handler would never be attached.
            bool inCache = SerialPortCache.PortIsInCache(channel);
            SerialCommLink serialPort = SerialPortCache.GetSerialPort(channel, baudrate);
            if (inCache == false)
            {
                serialPort.ReceiveCompleted += new ReceiveCompleteEventHandler(this.ReceiveComplete);
            }

            cmd.obcuChannel = obcuChannel;
            cmd.channel = channel;
            cmd.serialPort = serialPort;
        }

        /// <summary>
        /// Delays travel in the devId slot of a HUMSCMD_DELAY command with no channel attached.
        /// Workers read the length back from devId, sleep that long and never send the entry.
        /// Example: 70000 ms queues 65535 ms followed by 4465 ms. A request of 0 still queues one
        /// zero-length entry, which takes a key like any other command.
        /// </summary>
        private void AddDelayCommand(int delayMs, ref CmdProcCommandList commands, ref int cmdCount)
        {
            // a delay command holds at most ushort.MaxValue ms; longer delays take several
            for (; delayMs > ushort.MaxValue; delayMs -= ushort.MaxValue)
            {
                commands.Add(cmdCount, new CmdProcCommand(ushort.MaxValue, HUMS_Command_Code.HUMSCMD_DELAY, null));
                cmdCount++;
            }
            commands.Add(cmdCount, new CmdProcCommand((ushort)delayMs, HUMS_Command_Code.HUMSCMD_DELAY, null));
            cmdCount++;
        }

        /// <summary>
        /// Queues one ping whose payload is perfCount random bytes, taken from entry 1; with a null
        /// or non-positive count the ping has no payload. Example: a count of 32 sends 32 random
        /// bytes. retryCount 1 allows a single attempt in the retrying workers, and PingResult
        /// receives the reply.
        /// </summary>
        private void BuildPingCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;

            int perfCount = 0;
            // Read without ValidateIncomingParameter, so a null value is tolerated and means no
            // payload; a non-null value must be a boxed int.
            CmdProcParameterItem parameter = cmdparam[1];
            if (parameter.paramValue != null)
            {
                perfCount = ((int)parameter.paramValue);
            }

            if (perfCount > 0)
            {
                param = new Byte[perfCount];
                Random random = new Random();
                random.NextBytes(param);
            }

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_PING, param);
            AddCommandChannel(devid, ref cmd);
            cmd.retryCount = 1;
            cmd.responseProcessor = new PingResult();
            cmd.responseProcessor.Progress = this.CommandProgress;

            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Broadcasts a speed change with entry 1, an int, as a 4-byte parameter. As a broadcast
        /// with zero timeout it counts as successful once written. SendCommand then flips
        /// SelectedBaudRate so that later lists use the other rate.
        /// </summary>
        private void BuildChangeSpeedCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            CmdProcParameterItem key1 = null;

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);

            int changespeed = (int)key1.paramValue;
            param = new Byte[4];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, changespeed);

            CmdProcCommand cmd = new CmdProcCommand(Command.BroadcastAddress, HUMS_Command_Code.HUMSCMD_CHANGE_SPEED, param);
            AddCommandChannel(devid, ref cmd);
            cmd.retryCount = 1;
            cmd.responseTimeout = 0;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Moves a device from address 0 to the short in entry 1. It pings address 0 (a failure
        /// there stops the list), sends set-bus-ID to address 0 carrying the new address, then
        /// pings the new address to confirm. All three frames use devid's channel.
        /// </summary>
        private void BuildInitialSetAddressCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            short sourceAddress = 0x0000;
            CmdProcParameterItem key1 = ValidateIncomingParameter(1, name, ref cmdparam);

            sourceAddress = (short)(key1.paramValue);

            param = new Byte[4];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, sourceAddress);

            // forceTotalFailure on this first ping means the address change is never sent when
            // nothing answers at address 0.
            CmdProcCommand cmd = new CmdProcCommand(0x0000, HUMS_Command_Code.HUMSCMD_PING, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new PingResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            cmd.forceTotalFailure = true;
            commands.Add(cmdCount, cmd);
            cmdCount++;

            cmd = new CmdProcCommand(0x0000, HUMS_Command_Code.HUMSCMD_SET_BUSID, param);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;

            cmd = new CmdProcCommand((ushort)sourceAddress, HUMS_Command_Code.HUMSCMD_PING, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new PingResult();
            cmd.responseProcessor.Progress = this.CommandProgress;

            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Moves the device at devid to address 0: a forced ping at devid, set-bus-ID carrying 0,
        /// then a ping at address 0. CommandWorkerProbeSensorId sends exactly the keys this adds,
        /// starting from the key it passes in.
        /// </summary>
        private void BuildZeroAddressCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            short sourceAddress = 0x0000;

            param = new Byte[4];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, sourceAddress);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_PING, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new PingResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            cmd.forceTotalFailure = true;
            commands.Add(cmdCount, cmd);
            cmdCount++;

            cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_BUSID, param);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;

            cmd = new CmdProcCommand((ushort)sourceAddress, HUMS_Command_Code.HUMSCMD_PING, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new PingResult();
            cmd.responseProcessor.Progress = this.CommandProgress;

            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Sends the reset-to-zero frame to address 0 with a zero short parameter. The reply goes
        /// to SetCamIdResult, which can report through autoSetIDHandler. A ping at address 0 then
        /// confirms the change. Neither frame is a forced failure, so the ping is sent even if the
        /// reset reply fails.
        /// </summary>
        private void BuildResetCamIdToZeroCommand(ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            ushort devid = 0x0000;
            short sourceAddress = 0x0000;

            param = new Byte[4];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, sourceAddress);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_FORCE_RESET_CAMID_TO_ZERO, param);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new SetCamIdResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            cmd.responseProcessor.AutoSetIDHandler = autoSetIDHandler;

            commands.Add(cmdCount, cmd);
            cmdCount++;

            cmd = new CmdProcCommand((ushort)sourceAddress, HUMS_Command_Code.HUMSCMD_PING, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new PingResult();
            cmd.responseProcessor.Progress = this.CommandProgress;

            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Moves the device at entry 1's address to entry 2's address. Unlike
        /// BuildSetAddressCommand, each frame is routed by the address it targets, and the first
        /// ping is not forced. The set-bus-ID frame is therefore sent even when the old address
        /// does not answer.
        /// </summary>
        private void BuildForceAddressCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            short destinationAddress = 0x0000;
            short sourceAddress = 0x0000;
            CmdProcParameterItem key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            CmdProcParameterItem key2 = ValidateIncomingParameter(2, name, ref cmdparam);
            destinationAddress = (short)(key1.paramValue);
            sourceAddress = (short)(key2.paramValue);

            param = new Byte[4];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, sourceAddress);

            CmdProcCommand cmd = new CmdProcCommand((ushort)destinationAddress, HUMS_Command_Code.HUMSCMD_PING, null);
            AddCommandChannel((ushort)destinationAddress, ref cmd);
            cmd.responseProcessor = new PingResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            commands.Add(cmdCount, cmd);
            cmdCount++;

            cmd = new CmdProcCommand((ushort)destinationAddress, HUMS_Command_Code.HUMSCMD_SET_BUSID, param);
            AddCommandChannel((ushort)destinationAddress, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;

            cmd = new CmdProcCommand((ushort)sourceAddress, HUMS_Command_Code.HUMSCMD_PING, null);
            AddCommandChannel((ushort)sourceAddress, ref cmd);
            cmd.responseProcessor = new PingResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Moves the device at devid to entry 1's address: a forced ping, set-bus-ID whose reply
        /// goes to SetCamIdResult, then a confirming ping at the new address over devid's channel.
        /// </summary>
        private void BuildSetAddressCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            CmdProcParameterItem key1 = null;
            short sourceAddress = 0x0000;

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);

            sourceAddress = (short)(key1.paramValue);

            param = new Byte[4];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, sourceAddress);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_PING, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new PingResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            cmd.forceTotalFailure = true;
            commands.Add(cmdCount, cmd);
            cmdCount++;

            cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_BUSID, param);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new SetCamIdResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            cmd.responseProcessor.AutoSetIDHandler = autoSetIDHandler;
            commands.Add(cmdCount, cmd);
            cmdCount++;

            cmd = new CmdProcCommand((ushort)sourceAddress, HUMS_Command_Code.HUMSCMD_PING, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new PingResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Queues a forced ping and a SET_DCM frame, then optional flash erases. Entry 1 is a short
        /// of up to four decimal digits. Entries 2 and 3 choose clearing internal data flash (30 s
        /// timeout) and SPI flash (280 s timeout), one attempt each. After any erase, a forced ping
        /// with a 30 s timeout checks that the device answers again.
        /// </summary>
        private void BuildSetDestructiveCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            CmdProcParameterItem key1 = null;
            short dcmvalue = 0x0000;
            bool clrintflash = false;
            bool clrspiflash = false;

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            dcmvalue = (short)(key1.paramValue);
            // Re-encodes the decimal digits as hexadecimal nibbles. Example: 1234 gives 4 + 3*16 +
            // 2*256 + 1*4096 = 4660, which is 0x1234. Only the lowest four decimal digits survive.
            dcmvalue = (short)((dcmvalue % 10)
                             + (((dcmvalue - (dcmvalue % 10)) % 100) / 10 * 16)
                             + (((dcmvalue - (dcmvalue % 100)) % 1000) / 100 * 16 * 16)
                             + (((dcmvalue - (dcmvalue % 1000)) % 10000) / 1000 * 16 * 16 * 16));

            key1 = ValidateIncomingParameter(2, name, ref cmdparam);
            clrintflash = (bool)(key1.paramValue);

            key1 = ValidateIncomingParameter(3, name, ref cmdparam);
            clrspiflash = (bool)(key1.paramValue);

            param = new Byte[4];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, dcmvalue);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_PING, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new PingResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            cmd.forceTotalFailure = true;
            commands.Add(cmdCount, cmd);
            cmdCount++;

            cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_DCM, param);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;

            if (clrintflash == true)
            {
                cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_CLR_INT_DATA_FLASH, null);
                AddCommandChannel(devid, ref cmd);
                cmd.responseTimeout = 30;
                cmd.retryCount = 1;
                commands.Add(cmdCount, cmd);
                cmdCount++;
            }

            if (clrspiflash == true)
            {
                cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_CLR_SPI_FLASH, null);
                AddCommandChannel(devid, ref cmd);
                cmd.responseTimeout = 280;
                cmd.retryCount = 1;
                commands.Add(cmdCount, cmd);
                cmdCount++;
            }

            // Non-short-circuit OR of the two flags; true when at least one erase was queued.
            if ((clrintflash | clrspiflash) == true)
            {
                cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_PING, null);
                AddCommandChannel(devid, ref cmd);
                cmd.responseProcessor = new PingResult();
                cmd.responseProcessor.Progress = this.CommandProgress;
                cmd.responseTimeout = 30;
                cmd.retryCount = 1;
                cmd.forceTotalFailure = true;
                commands.Add(cmdCount, cmd);
                cmdCount++;
            }
        }

        /// <summary>
        /// Queues the DO_BIT frame. Entries 1 to 3 are the device type name, the sensitivity as
        /// Single and a part-number flag; an optional entry 4 enables threshold mode. Control flags
        /// start from the SensorBitParams defaults and are adjusted below. They are then packed
        /// with the default thresholds, the sensitivity, the temperature threshold and tach RPM
        /// into a 32-byte parameter. The type derived from the name is stored as bitDevType.
        /// </summary>
        private void BuildStartBitCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            CmdProcParameterItem key1 = null;
            CmdProcParameterItem key2 = null;
            CmdProcParameterItem key3 = null;
            CmdProcParameterItem key4 = null;
            string devicetype;
            float sensitivity;
            bool ispartnum;
            bool threshold = false;
            bool mode = false;

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            key2 = ValidateIncomingParameter(2, name, ref cmdparam);
            key3 = ValidateIncomingParameter(3, name, ref cmdparam);

            devicetype = (string)(key1.paramValue);
            sensitivity = (float)(key2.paramValue);
            ispartnum = (bool)(key3.paramValue);

            // Entry 4 is read only when the list holds more than three entries; its value decides
            // whether threshold mode replaces the flags.
            if (cmdparam.Count > 3)
            {
                key4 = ValidateIncomingParameter(4, name, ref cmdparam);
                mode = (bool)(key4.paramValue);
                threshold = true;
            }

            OBCU_DeviceType deviceType = DevTypeForName(devicetype);
            SensorBitParams sensorBitParams = new SensorBitParams();
            if (sensorBitParams != null)
            {
                uint controlFlags = sensorBitParams.controlFlags;


                // Threshold mode with entry 4 true replaces all control flags with 0x0008 alone,
                // ignoring the sensitivity and part-number rules below.
                if (threshold == true && mode == true)
                {
                    controlFlags = 0x0008;
                }
                else
                {
                    //sensitivity 0 means no high G test
                    if (sensitivity == 0)
                    {
                        // Clears only bit 0x0020 and leaves the others as they were.
                        controlFlags &= ~(uint)0x0020;
                    }

                    if (ispartnum == true)
                    {
                        controlFlags |= 0x0008;
                    }
                    else
                    {
                        // ~(~x | 0x0008) equals x & ~0x0008, so only bit 0x0008 is cleared.
                        // Example: 0x002C becomes 0x0024.
                        controlFlags = ~(~controlFlags | 0x0008);
                    }
                }

                // Create paramter list
                param = new Byte[32];
                int paramoffset = 0;
                Command.AddParameter(ref param, ref paramoffset, controlFlags);
                Command.AddParameter(ref param, ref paramoffset, sensorBitParams.filterNet_Tach_Threshold);
                Command.AddParameter(ref param, ref paramoffset, sensorBitParams.accelDcOffsetThreshold);
                Command.AddParameter(ref param, ref paramoffset, sensorBitParams.accelDcRmsThreshold);
                Command.AddParameter(ref param, ref paramoffset, sensitivity);
                Command.AddParameter(ref param, ref paramoffset, sensorBitParams.tempThreshold);
                Command.AddParameter(ref param, ref paramoffset, sensorBitParams.tachRPM);

                CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_DO_BIT, param);
                AddCommandChannel(devid, ref cmd);
                cmd.bitDevType = deviceType;
                commands.Add(cmdCount, cmd);
                cmdCount++;
            }
        }

        /// <summary>
        /// Queues a BIT status read with up to 5 attempts. The device type from entry 1's name is
        /// stored on the command for BITResult.
        /// </summary>
        private void BuildGetStatusCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcParameterItem key1 = null;

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            string devicetype = (string)(key1.paramValue);

            OBCU_DeviceType DeviceType = DevTypeForName(devicetype);
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_STATUS, null);
            AddCommandChannel(devid, ref cmd);
            cmd.bitDevType = DeviceType;
            cmd.retryCount = 5;
            cmd.responseProcessor = new BITResult();
            cmd.responseProcessor.Progress = this.CommandProgress;

            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Queues a full single-device capture. Order: time broadcast, assembly configuration, 100
        /// ms, device configuration, acquisition setup from entries 1 and 2, 100 ms, start
        /// broadcast, a wait of sample time plus one second, status poll and event read. Example: a
        /// sample time of 2.5 s gives a wait of (2.5 + 1) * 1000 = 3500 ms.
        /// </summary>
        private void BuildSingleAcquisitionCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcParameterItem key1 = null;

            key1 = ValidateIncomingParameter(2, name, ref cmdparam);
            float SampleTimeSeconds = (float)(key1.paramValue);
            int delayMs = (int)((SampleTimeSeconds + 1) * (1000));

            BuildSetTimeCommand(devid, ref commands, ref cmdCount);

            if (ObcuDeviceConfiguration.AssemblyConfig() != String.Empty)
            {
                BuildSetAssemblyConfigCommand(devid, ref commands, ref cmdCount);
            }
            else
            {
                BuildSetDeviceAssemblyConfigCommand(devid, ref commands, ref cmdCount);
            }
            AddDelayCommand(100, ref commands, ref cmdCount);

            BuildSetDeviceConfigCommand(devid, ref commands, ref cmdCount);

            BuildAcquisitionSetupCommand(devid, name, cmdparam, ref commands, ref cmdCount);

            AddDelayCommand(100, ref commands, ref cmdCount);

            BuildAcquisitionStartCommand(devid, ref commands, ref cmdCount);

            AddDelayCommand(delayMs, ref commands, ref cmdCount);

            BuildGetAcquisitionStatusCommand(devid, false, ref commands, ref cmdCount);

            BuildGetEventsCommand(devid, ref commands, ref cmdCount);
        }

        /// <summary>
        /// Same as the single acquisition up to the status poll. It then adds 100 ms, an analysis
        /// start broadcast, 1000 ms, an analysis status poll and one non-continuous analysis data
        /// read before reading events.
        /// </summary>
        private void BuildFullAcquisitionCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcParameterItem key1 = null;

            key1 = ValidateIncomingParameter(2, name, ref cmdparam);
            float SampleTimeSeconds = (float)(key1.paramValue);
            int delayMs = (int)((SampleTimeSeconds + 1) * (1000));

            BuildSetTimeCommand(devid, ref commands, ref cmdCount);

            if (ObcuDeviceConfiguration.AssemblyConfig() != String.Empty)
            {
                BuildSetAssemblyConfigCommand(devid, ref commands, ref cmdCount);
            }
            else
            {
                BuildSetDeviceAssemblyConfigCommand(devid, ref commands, ref cmdCount);
            }
            AddDelayCommand(100, ref commands, ref cmdCount);

            BuildSetDeviceConfigCommand(devid, ref commands, ref cmdCount);

            BuildAcquisitionSetupCommand(devid, name, cmdparam, ref commands, ref cmdCount);

            AddDelayCommand(100, ref commands, ref cmdCount);

            BuildAcquisitionStartCommand(devid, ref commands, ref cmdCount);

            AddDelayCommand(delayMs, ref commands, ref cmdCount);

            BuildGetAcquisitionStatusCommand(devid, false, ref commands, ref cmdCount);

            AddDelayCommand(100, ref commands, ref cmdCount);


            BuildAnalysisStartCommand(devid, ref commands, ref cmdCount);

            AddDelayCommand(1000, ref commands, ref cmdCount);

            BuildGetAnalysisStatusCommand(devid, ref commands, ref cmdCount);

            CmdProcParameterList cmdparam2 = new CmdProcParameterList();
            CmdProcParameterItem param1 = new CmdProcParameterItem("", TypeCode.Boolean, false);
            cmdparam2.Add(1, param1);

            BuildGetAnalysisDataCommand(devid, name, cmdparam2, ref commands, ref cmdCount);

            BuildGetEventsCommand(devid, ref commands, ref cmdCount);
        }

        /// <summary>
        /// For Dual_Tach devices, first sends an assembly and a device configuration for every
        /// regime flag value in configuration, with 100 ms before each. It then follows the full
        /// acquisition sequence, using entry 3 (regime flags as Single) for the final
        /// configuration. Entries 1 and 2 are the sample rate and time.
        /// </summary>
        private void BuildDualTachAcquisitionCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcParameterItem key1 = null;

            key1 = ValidateIncomingParameter(2, name, ref cmdparam);
            float SampleTimeSeconds = (float)(key1.paramValue);
            int delayMs = (int)((SampleTimeSeconds + 1) * (1000));

            BuildSetTimeCommand(devid, ref commands, ref cmdCount);

            // Other device types go straight to the common configuration, but entry 3 is still
            // required later by the flag-based builders.
            if (ObcuDeviceConfiguration.DeviceType((uint)devid) == OBCU_DeviceType.Dual_Tach)
            {
                List<ushort> regimeFlags = ObcuDeviceConfiguration.RegimeFlags((uint)devid);

                for (int flagsCount = 0; flagsCount < regimeFlags.Count; flagsCount++)
                {
                    AddDelayCommand(100, ref commands, ref cmdCount);

                    BuildSetDeviceAssemblyConfigCommandWithSpecifiedFlags(devid, name, regimeFlags[flagsCount], cmdparam, ref commands, ref cmdCount);

                    AddDelayCommand(100, ref commands, ref cmdCount);

                    BuildSetDeviceConfigCommandWithSpecifiedFlags(devid, name, regimeFlags[flagsCount], cmdparam, ref commands, ref cmdCount);
                }
            }

            if (ObcuDeviceConfiguration.AssemblyConfig() != String.Empty)
            {
                BuildSetAssemblyConfigCommand(devid, ref commands, ref cmdCount);
            }
            else
            {
                BuildSetDeviceAssemblyConfigCommandWithFlags(devid, name, cmdparam, ref commands, ref cmdCount);
            }
            AddDelayCommand(100, ref commands, ref cmdCount);

            BuildSetDeviceConfigCommandWithFlags(devid, name, cmdparam, ref commands, ref cmdCount);

            BuildAcquisitionSetupCommand(devid, name, cmdparam, ref commands, ref cmdCount);

            AddDelayCommand(100, ref commands, ref cmdCount);

            BuildAcquisitionStartCommand(devid, ref commands, ref cmdCount);

            AddDelayCommand(delayMs, ref commands, ref cmdCount);

            BuildGetAcquisitionStatusCommand(devid, false, ref commands, ref cmdCount);

            AddDelayCommand(100, ref commands, ref cmdCount);

            BuildAnalysisStartCommand(devid, ref commands, ref cmdCount);

            AddDelayCommand(1000, ref commands, ref cmdCount);

            BuildGetAnalysisStatusCommand(devid, ref commands, ref cmdCount);

            CmdProcParameterList cmdparam2 = new CmdProcParameterList();
            CmdProcParameterItem param1 = new CmdProcParameterItem("", TypeCode.Boolean, false);
            cmdparam2.Add(1, param1);

            BuildGetAnalysisDataCommand(devid, name, cmdparam2, ref commands, ref cmdCount);

            BuildGetEventsCommand(devid, ref commands, ref cmdCount);
        }

        /// <summary>
        /// Reads tach metadata and zero-crossing data for one regime flag value, 100 ms apart.
        /// Entry 2 holds the flags as Single and entry 1 selects float output. One
        /// TachometerResult, with StoreData on and the flags set, handles both replies. The
        /// zero-crossing request carries a start of 0, the maximum packet size and the flags.
        /// </summary>
        private void BuildGetDualTachDataCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            short writeFormat = 0;
            bool writeFloatData = false;
            CmdProcParameterItem key1 = null;
            ushort regimeFlags = 0;
            float regimeFlagsValue = 0;
            CmdProcParameterItem key2 = null;

            key2 = ValidateIncomingParameter(2, name, ref cmdparam);
            regimeFlagsValue = (float)(key2.paramValue);
            // Convert.ToUInt16 rounds the float to the nearest integer and throws
            // OverflowException outside 0 to 65535.
            regimeFlags = Convert.ToUInt16(regimeFlagsValue);

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            writeFloatData = (bool)(key1.paramValue);

            if (writeFloatData == true)
            {
                writeFormat = 1;
            }

            TachometerResult tachresp = new TachometerResult();
            tachresp.Progress = this.CommandProgress;
            tachresp.StoreData = true;
            tachresp.RegimeFlags = regimeFlags;

            int paramoffset = 0;
            param = new Byte[2];
            Command.AddParameter(ref param, ref paramoffset, regimeFlags);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_TACH_METADATA_WITH_FLAGS, param);
            AddCommandChannel(devid, ref cmd);
            cmd.writeFormat = writeFormat;
            cmd.forceTotalFailure = false;
            cmd.responseProcessor = tachresp;

            commands.Add(cmdCount, cmd);
            cmdCount++;

            AddDelayCommand(100, ref commands, ref cmdCount);

            param = new Byte[10];
            paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, 0);
            Command.AddParameter(ref param, ref paramoffset, Command.MaxTachZCPacketSize);
            Command.AddParameter(ref param, ref paramoffset, (short)regimeFlags);

            cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_TACH_ZC_WITH_FLAGS, param);
            AddCommandChannel(devid, ref cmd);
            cmd.writeFormat = writeFormat;
            cmd.forceTotalFailure = false;
            cmd.responseProcessor = tachresp;

            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Queues SET_ACQUISITION with entry 1 (sample rate) and entry 2 (sample seconds) as
        /// floats, followed by a zero short: 10 bytes. Tracker devices also need entry 3 as a
        /// float, giving 14 bytes. Values must be boxed Single; other numeric types throw on the
        /// unboxing cast.
        /// </summary>
        private void BuildAcquisitionSetupCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            CmdProcParameterItem key1 = null;
            CmdProcParameterItem key2 = null;
            CmdProcParameterItem key3 = null;
            bool slave = false;

            if (ObcuDeviceConfiguration.DeviceType((uint)devid) == OBCU_DeviceType.Tracker)
            {
                slave = true;
            }

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            key2 = ValidateIncomingParameter(2, name, ref cmdparam);
            if (slave)
            {
                key3 = ValidateIncomingParameter(3, name, ref cmdparam);
            }

            int paramoffset = 0;

            if (slave)
            {
                param = new Byte[14];
                Command.AddParameter(ref param, ref paramoffset, (float)(key1.paramValue));
                Command.AddParameter(ref param, ref paramoffset, (float)(key2.paramValue));
                Command.AddParameter(ref param, ref paramoffset, (short)0);
                Command.AddParameter(ref param, ref paramoffset, (float)(key3.paramValue));
            }
            else
            {
                param = new Byte[10];
                Command.AddParameter(ref param, ref paramoffset, (float)(key1.paramValue));
                Command.AddParameter(ref param, ref paramoffset, (float)(key2.paramValue));
                Command.AddParameter(ref param, ref paramoffset, (short)0);
            }

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_ACQUISITION, param);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Broadcast start with no reply awaited; devid only chooses the serial channel.
        /// </summary>
        private void BuildAcquisitionStartCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcCommand cmd = new CmdProcCommand(Command.BroadcastAddress, HUMS_Command_Code.HUMSCMD_DO_ACQUISITION, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseTimeout = 0;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Asks devid to leave reprogram mode; it expects a normal reply.
        /// </summary>
        private void BuildEndReprogramCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_REPROGRAM_END, null);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }


        /// <summary>
        /// Puts devid into reprogram mode. Workers apply their default timeout and retry settings
        /// unless the caller changes them on the returned key.
        /// </summary>
        private void BuildForceReprogramCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_FORCE_REPROGRAM, null);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Broadcasts the current UTC time as seven bytes: year high byte, year low byte, month,
        /// day, hour, minute, second. No reply is awaited, and devid only selects the channel. The
        /// time is taken when the list is built, so a frame queued behind long delays carries an
        /// earlier time.
        /// </summary>
        private void BuildSetTimeCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            System.DateTime currentTime = System.DateTime.UtcNow;

            byte[] time = new byte[7];
            time[0] = (byte)((currentTime.Year & 0xFF00) >> 8);
            time[1] = (byte)(currentTime.Year & 0xFF);
            time[2] = (byte)currentTime.Month;
            time[3] = (byte)currentTime.Day;
            time[4] = (byte)currentTime.Hour;
            time[5] = (byte)currentTime.Minute;
            time[6] = (byte)currentTime.Second;

            CmdProcCommand cmd = new CmdProcCommand(Command.BroadcastAddress, HUMS_Command_Code.HUMSCMD_SET_TIME, time);
            AddCommandChannel(devid, ref cmd);
            cmd.responseTimeout = 0;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Reads the device's event log; EventResults handles the reply.
        /// </summary>
        private void BuildGetEventsCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_EVENTS, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new EventResults();
            cmd.responseProcessor.Progress = this.CommandProgress;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Polls acquisition state with up to 60 attempts of 10 s each, so one poll can take about
        /// ten minutes. The reply goes to AcqStatusResult. forceTotalFailure lets a caller make a
        /// device that never gets ready stop the list.
        /// </summary>
        private void BuildGetAcquisitionStatusCommand(ushort devid, bool forceTotalFailure, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_ACQ_STATE, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new AcqStatusResult();
            cmd.responseTimeout = 10;
            cmd.retryCount = 60;
            cmd.forceTotalFailure = forceTotalFailure;
            cmd.responseProcessor.Progress = this.CommandProgress;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Polls analysis state with up to 10 attempts of 10 s each.
        /// </summary>
        private void BuildGetAnalysisStatusCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_ANA_STATE, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new AnaStatusResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            cmd.responseTimeout = 10;
            cmd.retryCount = 10;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Chooses the result processor by configured device type: HSSS parameter and regime types
        /// use ParameterResult, impact accelerometers ImpactResult, everything else AnalysisResult.
        /// Entry 1 is the continuous flag; it is returned but not stored on the command.
        /// </summary>
        private bool BuildGetAnalysisDataCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            bool continuous = false;
            CmdProcParameterItem key1 = null;

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            continuous = (bool)(key1.paramValue);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_ANADATA, null);
            AddCommandChannel(devid, ref cmd);

            OBCU_DeviceType devType = ObcuDeviceConfiguration.DeviceType((uint)devid);

            if ((devType == OBCU_DeviceType.HsssParameter) ||
                (devType == OBCU_DeviceType.HsssParameterAlternate) ||
                (devType == OBCU_DeviceType.HsssRegime) ||
                (devType == OBCU_DeviceType.HsssRegimeSpecific))
            {
                cmd.responseProcessor = new ParameterResult();
            }
            else if (devType == OBCU_DeviceType.Impact_Accel)
            {
                cmd.responseProcessor = new ImpactResult();
            }
            else
            {
                cmd.responseProcessor = new AnalysisResult();
            }

            cmd.responseProcessor.Progress = this.CommandProgress;
            commands.Add(cmdCount, cmd);
            cmdCount++;

            return (continuous);
        }

        /// <summary>
        /// Broadcast analysis start with no reply awaited; devid only selects the channel.
        /// </summary>
        private void BuildAnalysisStartCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcCommand cmd = new CmdProcCommand(Command.BroadcastAddress, HUMS_Command_Code.HUMSCMD_DO_ANALYSIS, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseTimeout = 0;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Arms the tach trigger, then polls it with up to 500 attempts of 5 s each. This single
        /// poll can wait far longer than any other command built here.
        /// </summary>
        private void BuildSetupTachTriggerCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SETUP_TACH_TRG, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseTimeout = 5;
            commands.Add(cmdCount, cmd);
            cmdCount++;

            cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_TACH_TRG, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new TachTriggerResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            cmd.responseTimeout = 5;
            cmd.retryCount = 500;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Queues one high-speed capture followed by a float raw data read, then marks that read
        /// with calibrationMode 1 as the UP capture.
        /// </summary>
        private void BuildSingleHiSpUPCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcParameterItem key1 = null;

            key1 = ValidateIncomingParameter(2, name, ref cmdparam);
            float SampleTimeSeconds = (float)(key1.paramValue);
            int delayMs = (int)((SampleTimeSeconds + 1) * (1000));

            BuildSetTimeCommand(devid, ref commands, ref cmdCount);

            if (ObcuDeviceConfiguration.AssemblyConfig() != String.Empty)
            {
                BuildSetAssemblyConfigCommand(devid, ref commands, ref cmdCount);
            }
            else
            {
                BuildSetDeviceAssemblyConfigCommand(devid, ref commands, ref cmdCount);
            }
            AddDelayCommand(100, ref commands, ref cmdCount);

            BuildSetDeviceConfigCommand(devid, ref commands, ref cmdCount);

            BuildAcquisitionSetupCommand(devid, name, cmdparam, ref commands, ref cmdCount);

            AddDelayCommand(100, ref commands, ref cmdCount);

            BuildAcquisitionStartCommand(devid, ref commands, ref cmdCount);

            AddDelayCommand(delayMs, ref commands, ref cmdCount);

            BuildGetAcquisitionStatusCommand(devid, false, ref commands, ref cmdCount);

            AddDelayCommand(100, ref commands, ref cmdCount);

            CmdProcParameterList cmdparam2 = new CmdProcParameterList();
            CmdProcParameterItem param1 = new CmdProcParameterItem("", TypeCode.Boolean, true);
            cmdparam2.Add(1, param1);

            CmdProcParameterItem param2 = new CmdProcParameterItem("", TypeCode.Boolean, true);
            cmdparam2.Add(2, param2);

            BuildGetRawDataCommand(devid, name, cmdparam2, ref commands, ref cmdCount);

            // cmdCount - 1 is the key of the command BuildGetRawDataCommand just added.
            commands[cmdCount-1].calibrationMode = 1;
        }

        /// <summary>
        /// Same sequence as the UP variant, with calibrationMode 2 marking the read as the DOWN
        /// capture.
        /// </summary>
        private void BuildSingleHiSpDOWNCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcParameterItem key1 = null;

            key1 = ValidateIncomingParameter(2, name, ref cmdparam);
            float SampleTimeSeconds = (float)(key1.paramValue);
            int delayMs = (int)((SampleTimeSeconds + 1) * (1000));

            BuildSetTimeCommand(devid, ref commands, ref cmdCount);

            if (ObcuDeviceConfiguration.AssemblyConfig() != String.Empty)
            {
                BuildSetAssemblyConfigCommand(devid, ref commands, ref cmdCount);
            }
            else
            {
                BuildSetDeviceAssemblyConfigCommand(devid, ref commands, ref cmdCount);
            }
            AddDelayCommand(100, ref commands, ref cmdCount);

            BuildSetDeviceConfigCommand(devid, ref commands, ref cmdCount);

            BuildAcquisitionSetupCommand(devid, name, cmdparam, ref commands, ref cmdCount);

            AddDelayCommand(100, ref commands, ref cmdCount);

            BuildAcquisitionStartCommand(devid, ref commands, ref cmdCount);

            AddDelayCommand(delayMs, ref commands, ref cmdCount);

            BuildGetAcquisitionStatusCommand(devid, false, ref commands, ref cmdCount);

            AddDelayCommand(100, ref commands, ref cmdCount);

            CmdProcParameterList cmdparam2 = new CmdProcParameterList();
            CmdProcParameterItem param1 = new CmdProcParameterItem("", TypeCode.Boolean, true);
            cmdparam2.Add(1, param1);

            CmdProcParameterItem param2 = new CmdProcParameterItem("", TypeCode.Boolean, true);
            cmdparam2.Add(2, param2);

            BuildGetRawDataCommand(devid, name, cmdparam2, ref commands, ref cmdCount);

            commands[cmdCount - 1].calibrationMode = 2;
        }

        /// <summary>
        /// First analog calibration step, sent as the 'Collect 0' step of
        /// CommandWorkerAnalogCalibration.
        /// </summary>
        private void BuildAnaCalStep1Command(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_START_ANACAL_S1, null);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Second analog calibration step, sent as the triggered (100) collect.
        /// </summary>
        private void BuildAnaCalStep2Command(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_START_ANACAL_S2, null);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }


        /// <summary>
        /// Writes one calibration entry: entry 1 converted to a byte index, then the floats from
        /// entries 2 and 3, 9 bytes in all. Convert.ToByte throws OverflowException for an index
        /// outside 0 to 255.
        /// </summary>
        private void BuildSetCalDataCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcParameterItem key1 = null;
            CmdProcParameterItem key2 = null;
            CmdProcParameterItem key3 = null;

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            key2 = ValidateIncomingParameter(2, name, ref cmdparam);
            key3 = ValidateIncomingParameter(3, name, ref cmdparam);

            Byte[] param = new Byte[9];
            int paramoffset = 0;
            Byte index = Convert.ToByte(key1.paramValue);
            Command.AddParameter(ref param, ref paramoffset, index);
            Command.AddParameter(ref param, ref paramoffset, (float)(key2.paramValue));
            Command.AddParameter(ref param, ref paramoffset, (float)(key3.paramValue));

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_CAL_DATA, param);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Reads the current calibration values; CalDataResult decodes them.
        /// </summary>
        private void BuildGetCalDataCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_CAL_DATA, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new CalDataResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Sends the same request, but the reply is decoded by CalDataResultOld for the older
        /// layout.
        /// </summary>
        private void BuildGetOldCalDataCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_CAL_DATA, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new CalDataResultOld();
            cmd.responseProcessor.Progress = this.CommandProgress;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Clears the device's stored analog calibration values; CommandWorkerAnalogCalibration
        /// sends it first.
        /// </summary>
        private void BuildResetCalDataCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_RESET_ANACAL_VALUES, null);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// The configured device type is stored on the command so DebugDataResult can interpret the
        /// reply.
        /// </summary>
        private void BuildGetDebugDataCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            OBCU_DeviceType deviceType;
            deviceType = ObcuDeviceConfiguration.DeviceType((uint)devid);
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_DEBUG_DATA, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new DebugDataResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            cmd.bitDevType = deviceType;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Requests raw samples. Entry 1 selects the float read format (code 1) and entry 2 the
        /// float output format; both codes are also stored on the command. The 10-byte parameter is
        /// the read code as a short, a start of 0 and the maximum packet size. Up to 10 attempts of
        /// 10 s each.
        /// </summary>
        private void BuildGetRawDataCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            bool readFormat = true;
            bool writeFormat = false;
            int writeFormatCode = 0;
            int readFormatCode = 0;
            CmdProcParameterItem key1 = null;
            CmdProcParameterItem key2 = null;

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            readFormat = (bool)(key1.paramValue);
            if (readFormat == true)
            {
                readFormatCode = 1;
            }

            key2 = ValidateIncomingParameter(2, name, ref cmdparam);
            writeFormat = (bool)(key2.paramValue);
            if (writeFormat == true)
            {
                writeFormatCode = 1;
            }

            int paramoffset = 0;
            param = new Byte[10];
            Command.AddParameter(ref param, ref paramoffset, (short)readFormatCode);
            Command.AddParameter(ref param, ref paramoffset, 0);
            Command.AddParameter(ref param, ref paramoffset, Command.MaxRawDataPacketSize);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_RAWDATA, param);
            AddCommandChannel(devid, ref cmd);
            cmd.readFormat = (short)readFormatCode;
            cmd.writeFormat = (short)writeFormatCode;
            cmd.responseTimeout = 10;
            cmd.retryCount = 10;
            cmd.responseProcessor = new RawDataResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Loads up to 1024 text lines, one float per line, and sends them as raw data after a
        /// 12-byte header: sample rate from entry 1, 0 and the data byte count. The file path is
        /// entry 2. Reading stops at end of file, and a line that does not parse closes the reader
        /// and throws. The file stays open with FileShare.None and is handed to the command with
        /// its reader.
        /// </summary>
        private void BuildSetRawDataCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            float sampleRate = 0;
            string fileName = string.Empty;
            int metaDataSize = 0;
            CmdProcParameterItem key1 = null;
            CmdProcParameterItem key2 = null;

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            key2 = ValidateIncomingParameter(2, name, ref cmdparam);
            sampleRate = (float)(key1.paramValue);
            fileName = (string)(key2.paramValue);

            FileStream fs;
            fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);
            StreamReader sr = new System.IO.StreamReader(fs);

            int dataCount = 0;

            // 4096 bytes max file size

            param = new Byte[4108];

            fs.Position = 0;

            // Data starts after the 12-byte header, which is filled only once the final size is
            // known.
            int offset = 12;
            int actualBytes = 0;
            dataCount = 0;
            while (dataCount < 1024)
            {
                try
                {
                    // read a text based float from each line
                    string line = sr.ReadLine();
                    if (line == null)
                    {
                        break;
                    }
                    float rawData = float.Parse(line);
                    Command.AddParameter(ref param, ref offset, rawData);
                    actualBytes = actualBytes + 4;
                }
                catch (Exception e1)
                {
                    sr.Close();
                    throw (new ApplicationException(log.LogMessage(e1, "Error reading '{0}'.", fileName)));
                }
                dataCount++;
            }

            // now we might need to re-size the param buffer down
            // the memory was allocated for the max number of bytes we could need
            // but, if there are fewer valid entries, then we need to make the buffer smaller
            if (actualBytes < 4096)
            {
                // Example: 300 lines give 1200 data bytes, so the buffer shrinks to 1212 bytes and
                // only bytes 12 onward are copied; the header is written afterwards.
                Byte[] temp = new Byte[actualBytes + 12];
                System.Array.Copy(param, 12, temp, 12, actualBytes);
                param = temp;
            }

            offset = 0;
            Command.AddParameter(ref param, ref offset, sampleRate);
            Command.AddParameter(ref param, ref offset, 0);
            Command.AddParameter(ref param, ref offset, actualBytes);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_RAWDATA, param);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new SetRawDataResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            cmd.filename = fileName;
            cmd.datafile = fs;
            cmd.inStream = sr;
            cmd.processedSizeBytes = actualBytes;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Queues a tach metadata read, 100 ms, then a zero-crossing read starting at 0 with the
        /// maximum packet size. Both replies go to the same TachometerResult. storeData decides
        /// whether it saves results, and forceTotalFailure applies to both frames.
        /// </summary>
        private void BuildGetTachCommand(ushort devid, bool storeData, bool forceTotalFailure, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            short writeFormat = 0;
            bool writeFloatData;
            CmdProcParameterItem key1 = null;

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            writeFloatData = (bool)(key1.paramValue);

            if (writeFloatData == true)
            {
                writeFormat = 1;
            }

            TachometerResult tachresp = new TachometerResult();
            tachresp.Progress = this.CommandProgress;
            tachresp.StoreData = storeData;

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_TACH_METADATA, null);
            AddCommandChannel(devid, ref cmd);
            cmd.writeFormat = writeFormat;
            cmd.forceTotalFailure = forceTotalFailure;
            cmd.responseProcessor = tachresp;

            commands.Add(cmdCount, cmd);
            cmdCount++;

            AddDelayCommand(100, ref commands, ref cmdCount);

            int paramoffset = 0;
            param = new Byte[8];
            Command.AddParameter(ref param, ref paramoffset, 0);
            Command.AddParameter(ref param, ref paramoffset, Command.MaxTachZCPacketSize);

            cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_TACH_ZCDATA, param);
            AddCommandChannel(devid, ref cmd);
            cmd.writeFormat = writeFormat;
            cmd.forceTotalFailure = forceTotalFailure;
            cmd.responseProcessor = tachresp;

            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Loads a tach file and broadcasts it. The file has four header lines (timestamp float,
        /// max RPM float, sample rate int, zero-crossing count int), then one float per line until
        /// end of file or an empty line. The number of values read must equal the header count, or
        /// ApplicationException is thrown. The reader is closed before any frame is built.
        /// </summary>
        private void BuildSetTachCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            string fileName = string.Empty;
            CmdProcParameterItem key1 = null;

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            fileName = (string)(key1.paramValue);

            FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);
            StreamReader sr = new System.IO.StreamReader(fs);

            float TachTimestamp = 0;
            float TachMaxRpm = 0;
            int TachSampleRate = 0;
            int TachZcCount = 0;

            List<float> zclist = new List<float>();

            try
            {
                // read entire header into tach data structure
                string curline = sr.ReadLine();

                TachTimestamp = float.Parse(curline);

                curline = sr.ReadLine();
                TachMaxRpm = float.Parse(curline);

                curline = sr.ReadLine();
                TachSampleRate = int.Parse(curline);

                curline = sr.ReadLine();
                TachZcCount = int.Parse(curline);

                // read zero crossing data into tach data structure
                while (true)
                {
                    if (sr.EndOfStream == true)
                    {
                        break;
                    }

                    curline = sr.ReadLine();
                    if (curline.Equals(String.Empty) == true)
                    {
                        break;
                    }

                    float zcval = float.Parse(curline);
                    zclist.Add(zcval);
                }
            }
            catch (Exception e1)
            {
                sr.Close();
                throw (new ApplicationException(log.LogMessage(e1, "Error reading '{0}'.", fileName)));
            }

            sr.Close();

            // make sure we're writing what we read
            if (zclist.Count != TachZcCount)
            {
                throw (new ApplicationException(log.LogMessage(null, "Missmatch, Zero Crossings Count ({0}) Expected Count ({1}).", zclist.Count, TachZcCount)));
            }

            // build the Metadata packet			
            param = new Byte[18];
            // 18 bytes: a zero short followed by four 4-byte values.
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, (short)0);
            Command.AddParameter(ref param, ref paramoffset, TachTimestamp);
            Command.AddParameter(ref param, ref paramoffset, TachMaxRpm);
            Command.AddParameter(ref param, ref paramoffset, TachSampleRate);
            Command.AddParameter(ref param, ref paramoffset, TachZcCount);

            CmdProcCommand cmd = new CmdProcCommand(Command.BroadcastAddress, HUMS_Command_Code.HUMSCMD_SET_TACH_METADATA, param);
            AddCommandChannel(devid, ref cmd);
            cmd.responseTimeout = 0;
            commands.Add(cmdCount, cmd);
            cmdCount++;

            AddDelayCommand(100, ref commands, ref cmdCount);

            // build the ZCData Packets
            // break these up into 1024 segments
            int segmentSize = 1024;
            // Splits the values into packets of 1024, each carrying a flag short, the byte offset
            // and the byte length, then the floats. Example: 2500 values give packets at offsets 0
            // and 4096, each 4096 bytes with flag 0. A last packet of 452 values follows at offset
            // 8192, 1808 bytes long, with flag 1.
            int totalcounts = 0;
            int remainingcounts = zclist.Count;
            // Becomes true only when a shorter final segment exists, so a count that is an exact
            // multiple of 1024 sends every packet with flag 0.
            bool sizeAltered = false;
            while (remainingcounts > 0)
            {
                // allocate enough for the segment
                if (remainingcounts < segmentSize)
                {
                    segmentSize = remainingcounts;
                    sizeAltered = true;
                }

                param = new Byte[(segmentSize * 4) + 10];
                paramoffset = 0;
                if (sizeAltered == true)
                {
                    Command.AddParameter(ref param, ref paramoffset, (short)1);
                }
                else
                {
                    Command.AddParameter(ref param, ref paramoffset, (short)0);
                }
                Command.AddParameter(ref param, ref paramoffset, totalcounts * 4);
                Command.AddParameter(ref param, ref paramoffset, segmentSize * 4);

                for (int i = 0; i < segmentSize; i++)
                {
                    Command.AddParameter(ref param, ref paramoffset, zclist[totalcounts + i]);
                }

                totalcounts = totalcounts + segmentSize;
                remainingcounts = remainingcounts - segmentSize;

                cmd = new CmdProcCommand(Command.BroadcastAddress, HUMS_Command_Code.HUMSCMD_SET_TACH_ZCDATA, param);
                AddCommandChannel(devid, ref cmd);
                cmd.responseTimeout = 0;
                commands.Add(cmdCount, cmd);
                cmdCount++;

                AddDelayCommand(100, ref commands, ref cmdCount);
            }
        }

        /// <summary>
        /// Sends this device's assembly configuration for regime flags 0 as SET_CONFIG behind a
        /// leading short 0; device configurations use short 1 instead. The buffer holds one byte
        /// per character plus the short. Its timeout is 0.
        /// </summary>
        private void BuildSetDeviceAssemblyConfigCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            string cfg = ObcuDeviceConfiguration.DeviceAssemblyConfig((uint)devid, 0);
            param = new Byte[cfg.Length + 2];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, (short)0);
            Command.AddParameter(ref param, ref paramoffset, cfg);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_CONFIG, param);
            AddCommandChannel(devid, ref cmd);
            cmd.responseTimeout = 0;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Same as BuildSetDeviceAssemblyConfigCommand, with the regime flags taken from entry 3 as
        /// Single and rounded by Convert.ToUInt16.
        /// </summary>
        private void BuildSetDeviceAssemblyConfigCommandWithFlags(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            float regimeFlagsValue = 0;
            ushort regimeFlags = 0;
            CmdProcParameterItem key1 = null;

            key1 = ValidateIncomingParameter(3, name, ref cmdparam);
            regimeFlagsValue = (float)(key1.paramValue);
            regimeFlags = Convert.ToUInt16(regimeFlagsValue);

            string cfg = ObcuDeviceConfiguration.DeviceAssemblyConfig((uint)devid, regimeFlags);
            param = new Byte[cfg.Length + 2];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, (short)0);
            Command.AddParameter(ref param, ref paramoffset, cfg);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_CONFIG, param);
            AddCommandChannel(devid, ref cmd);
            cmd.responseTimeout = 0;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Same as the plain assembly variant, with the regime flags supplied directly by the
        /// caller.
        /// </summary>
        private void BuildSetDeviceAssemblyConfigCommandWithSpecifiedFlags(ushort devid, string name, ushort regimeFlags, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;

            string cfg = ObcuDeviceConfiguration.DeviceAssemblyConfig((uint)devid, regimeFlags);
            param = new Byte[cfg.Length + 2];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, (short)0);
            Command.AddParameter(ref param, ref paramoffset, cfg);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_CONFIG, param);
            AddCommandChannel(devid, ref cmd);
            cmd.responseTimeout = 0;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Broadcasts the global assembly configuration to all devices at once; devid only picks
        /// the channel.
        /// </summary>
        private void BuildSetAssemblyConfigCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            string cfg = ObcuDeviceConfiguration.AssemblyConfig();
            param = new Byte[cfg.Length + 2];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, (short)0);
            Command.AddParameter(ref param, ref paramoffset, cfg);

            CmdProcCommand cmd = new CmdProcCommand(Command.BroadcastAddress, HUMS_Command_Code.HUMSCMD_SET_CONFIG, param);
            AddCommandChannel(devid, ref cmd);
            cmd.responseTimeout = 0;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Sends the device's own configuration, trimmed, behind a short 1. Nothing is added when
        /// the configuration is null or empty, so callers cannot rely on a fixed number of new
        /// keys.
        /// </summary>
        private void BuildSetDeviceConfigCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            string val = ObcuDeviceConfiguration.DeviceConfig((uint)devid, 0);

            if (String.IsNullOrEmpty(val))
            {
                return;
            }
            else
            {
                val = val.Trim();
            }

            param = new Byte[val.Length + 2];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, (short)1);
            Command.AddParameter(ref param, ref paramoffset, val);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_CONFIG, param);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Device configuration for an explicit regime flag value; empty configurations add
        /// nothing.
        /// </summary>
        private void BuildSetDeviceConfigCommandWithSpecifiedFlags(ushort devid, string name, ushort regimeFlags, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            string val = ObcuDeviceConfiguration.DeviceConfig((uint)devid, regimeFlags);

            if (String.IsNullOrEmpty(val))
            {
                return;
            }
            else
            {
                val = val.Trim();
            }

            param = new Byte[val.Length + 2];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, (short)1);
            Command.AddParameter(ref param, ref paramoffset, val);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_CONFIG, param);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Device configuration for the regime flags in entry 3 (Single, rounded); empty
        /// configurations add nothing.
        /// </summary>
        private void BuildSetDeviceConfigCommandWithFlags(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {

            Byte[] param = null;
            float regimeFlagsValue = 0;
            ushort regimeFlags = 0;
            CmdProcParameterItem key1 = null;

            key1 = ValidateIncomingParameter(3, name, ref cmdparam);
            regimeFlagsValue = (float)(key1.paramValue);
            regimeFlags = Convert.ToUInt16(regimeFlagsValue);

            string val = ObcuDeviceConfiguration.DeviceConfig((uint)devid, regimeFlags);

            if (String.IsNullOrEmpty(val))
            {
                return;
            }
            else
            {
                val = val.Trim();
            }

            param = new Byte[val.Length + 2];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, (short)1);
            Command.AddParameter(ref param, ref paramoffset, val);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_CONFIG, param);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Entries 1 to 3 must be boxed uint; each one is truncated to its low byte in the 3-byte
        /// parameter.
        /// </summary>
        private void BuildSetIndicatorCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            CmdProcParameterItem key1 = null;
            CmdProcParameterItem key2 = null;
            CmdProcParameterItem key3 = null;

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            key2 = ValidateIncomingParameter(2, name, ref cmdparam);
            key3 = ValidateIncomingParameter(3, name, ref cmdparam);

            uint indicator = (uint)(key1.paramValue);
            uint state= (uint)(key2.paramValue);
            uint intensity= (uint)(key3.paramValue);

            param = new Byte[3];
            param[0] = (byte)indicator;
            param[1] = (byte)state;
            param[2] = (byte)intensity;

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_INDICATOR, param);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Sends a device configuration that may exceed 4096 characters. Up to 4096 it goes as one
        /// SET_CONFIG, as in BuildSetDeviceConfigCommand. Longer text is split into 4096-character
        /// SET_MP_CONFIG packets. Each packet starts with four shorts: 1, total length, offset and
        /// a last-packet flag, followed by the text.
        /// </summary>
        private void BuildSetDeviceConfigMpCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            string val = ObcuDeviceConfiguration.DeviceConfig((uint)devid, 0);

            if (String.IsNullOrEmpty(val))
            {
                return;
            }
            else
            {
                val = val.Trim();
            }

            int size = val.Length;

            if (size <= 4096)
            {
                param = new Byte[val.Length + 2];
                int paramoffset = 0;
                Command.AddParameter(ref param, ref paramoffset, (short)1);
                Command.AddParameter(ref param, ref paramoffset, val);

                CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_CONFIG, param);
                AddCommandChannel(devid, ref cmd);
                commands.Add(cmdCount, cmd);
                cmdCount++;
            }
            else
            {
                // Example: 10000 characters give 2 full packets and a remainder of 1808. Three
                // packets go out at offsets 0, 4096 and 8192, and only the third is flagged as
                // last.
                int fullpackets = size / 4096;
                int remainder = size - (fullpackets * 4096);
                int stringoffset = 0;
                bool remainderpacket = false;

                if (remainder > 0)
                {
                    fullpackets++;
                    remainderpacket = true;
                }

                for (int i = 0; i < fullpackets; i++)
                {
                    string buf = String.Empty;
                    if ((i == fullpackets - 1) && (remainderpacket == true))
                    {
                        param = new Byte[remainder + 8];
                        buf = val.Substring(stringoffset, remainder);
                    }
                    else
                    {
                        param = new Byte[4096 + 8];
                        buf = val.Substring(stringoffset, 4096);
                    }

                    int paramoffset = 0;

                    Command.AddParameter(ref param, ref paramoffset, (short)(1));
                    Command.AddParameter(ref param, ref paramoffset, (short)(val.Length));
                    Command.AddParameter(ref param, ref paramoffset, (short)(stringoffset));
                    if (i == fullpackets - 1)
                    {
                        Command.AddParameter(ref param, ref paramoffset, (short)(1));
                    }
                    else
                    {
                        Command.AddParameter(ref param, ref paramoffset, (short)(0));
                    }
                    Command.AddParameter(ref param, ref paramoffset, buf);

                    CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_MP_CONFIG, param);
                    AddCommandChannel(devid, ref cmd);
                    commands.Add(cmdCount, cmd);
                    cmdCount++;

                    stringoffset = stringoffset + 4096;
                }
            }
        }

        /// <summary>
        /// Sends the configuration text set on a new SensorBitParams as SET_CONFIG behind a short
        /// 1. Entry 1 must still be present, or ValidateIncomingParameter throws.
        /// </summary>
        private void BuildSetDeviceBitConfigCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            CmdProcParameterItem key1 = null;
            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            string devicetype = (string)(key1.paramValue);

            OBCU_DeviceType deviceType = DevTypeForName(devicetype);

            SensorBitParams sensorBitParams = new SensorBitParams();
            sensorBitParams.controlFlags = 0x0008;
            sensorBitParams.devCfg = "HSS";

            if (sensorBitParams != null)
            {
                string xml = sensorBitParams.devCfg;

                if (String.IsNullOrEmpty(xml))
                {
                    return;
                }

                param = new Byte[xml.Length + 2];
                int paramoffset = 0;

                Command.AddParameter(ref param, ref paramoffset, (short)1);
                Command.AddParameter(ref param, ref paramoffset, xml);

                CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_CONFIG, param);
                AddCommandChannel(devid, ref cmd);
                commands.Add(cmdCount, cmd);
                cmdCount++;
            }
        }

        /// <summary>
        /// Entry 1 must be a boxed short selecting which configuration to read back; ConfigResult
        /// handles the reply.
        /// </summary>
        private void BuildGetConfigCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            CmdProcParameterItem key1 = null;
            key1 = ValidateIncomingParameter(1, name, ref cmdparam);

            param = new Byte[2];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, (short)(key1.paramValue));

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_CONFIG, param);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new ConfigResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Writes an identity record sized by the hardware definition for entry 1's name. Layout:
        /// revision byte 1, target ID and version, a zero uint, the current local time as a Unix
        /// timestamp and entry 2's tuning factor as raw float bits. The shutdown flag (entry 3) and
        /// slew-rate flag (entry 4) follow as one byte each. Remaining bytes up to fixedSize are
        /// 0xFF. An unknown name adds nothing.
        /// </summary>
        private void BuildSetDeviceIdCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            CmdProcParameterItem key1 = null;
            CmdProcParameterItem key2 = null;
            CmdProcParameterItem key3 = null;
            CmdProcParameterItem key4 = null;

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            key2 = ValidateIncomingParameter(2, name, ref cmdparam);
            key3 = ValidateIncomingParameter(3, name, ref cmdparam);
            key4 = ValidateIncomingParameter(4, name, ref cmdparam);
            string deviceName = (string)(key1.paramValue);
            DateTime date = DateTime.Now;
            uint iTime = TimeConversion.ConvertToUnixTimestamp(date);
            uint tuneBits = 0;
            uint structRevision = 1;
            // Reinterprets the float's bits as a uint instead of converting the value; 1.0f
            // becomes 0x3F800000.
            byte[] tuneBytes = BitConverter.GetBytes((float)(key2.paramValue));
            tuneBits = BitConverter.ToUInt32(tuneBytes, 0);
            byte[] shutdownFlag = BitConverter.GetBytes((bool)(key3.paramValue));
            byte[] rateFlag = BitConverter.GetBytes((bool)(key4.paramValue));

            HWDefinition hwDef = HWConfiguration.HwDefinitionForName(deviceName);
            if (hwDef != null)
            {
                // Create paramter list
                param = new Byte[hwDef.fixedSize];
                int paramoffset = 0;

                byte fr = (byte)((structRevision) & 0xFF);
                param[paramoffset++] = fr;
                Command.AddParameter(ref param, ref paramoffset, hwDef.hwTargetIDNumber);
                Command.AddParameter(ref param, ref paramoffset, hwDef.hwTargetVersionNumber);
                Command.AddParameter(ref param, ref paramoffset, (uint)0);
                Command.AddParameter(ref param, ref paramoffset, iTime);
                Command.AddParameter(ref param, ref paramoffset, tuneBits);
                Command.AddParameter(ref param, ref paramoffset, shutdownFlag[0]);
                Command.AddParameter(ref param, ref paramoffset, rateFlag[0]);

                // Pads the rest of the record with 0xFF; if the fields already fill fixedSize, the
                // loop does nothing.
                for(int rem = paramoffset; rem < hwDef.fixedSize; rem++)
                {
                    param[rem] = 0xff;
                }

                CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_DEVICEID, param);
                AddCommandChannel(devid, ref cmd);
                commands.Add(cmdCount, cmd);
                cmdCount++;
            }
        }

        /// <summary>
        /// Queues three identity reads with index 0, 1 and 2 as 4-byte parameters. All three feed
        /// one DeviceIdResult, so a single processor sees every part.
        /// </summary>
        private void BuildGetDeviceIdCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;

            DeviceIdResult id = new DeviceIdResult();
            id.Progress = this.CommandProgress;

            param = new Byte[4];
            int paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, 0);
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_DEVICEID, param);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = id;
            commands.Add(cmdCount, cmd);
            cmdCount++;

            param = new Byte[4];
            paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, 1);
            cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_DEVICEID, param);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = id;
            commands.Add(cmdCount, cmd);
            cmdCount++;

            param = new Byte[4];
            paramoffset = 0;
            Command.AddParameter(ref param, ref paramoffset, 2);
            cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_DEVICEID, param);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = id;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Sends the first chunk of the firmware file named in entry 1, then the flash command. Up
        /// to 4096 file bytes follow a 12-byte header of last-packet flag, offset 0 and byte count.
        /// The open stream, file name and bytes already sent are stored on the command, whose
        /// processor is SetProgramResult. The chunk gets 20 s and flashing 120 s.
        /// </summary>
        private void BuildReprogramCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            string fileName = string.Empty;
            CmdProcParameterItem key1 = null;
            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            fileName = (string)(key1.paramValue);

            FileStream fs;
            fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);

            // 4096 bytes max file size

            param = new Byte[4108];

            fs.Position = 0;

            int offset = 12;
            // Example: a 10000-byte file reads 4096 bytes here, so lastPacket stays 0. A 3000-byte
            // file reads 3000, the buffer shrinks to 3012 bytes and lastPacket becomes 1.
            int actualBytes = fs.Read(param, offset, 4096);
            int lastPacket = 0;

            // now we might need to re-size the param buffer down
            // the memory was allocated for the max number of bytes we could need
            // but, if there are fewer valid entries, then we need to make the buffer smaller
            if (actualBytes < 4096)
            {
                Byte[] temp = new Byte[actualBytes + 12];
                System.Array.Copy(param, 12, temp, 12, actualBytes);
                param = temp;
                lastPacket = 1;
            }

            if (fs.Length == 4096)
            {
                lastPacket = 1;
            }

            offset = 0;
            Command.AddParameter(ref param, ref offset, lastPacket);
            Command.AddParameter(ref param, ref offset, 0);
            Command.AddParameter(ref param, ref offset, actualBytes);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_PROGRAM, param);
            cmd.responseTimeout = 20;
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new SetProgramResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            cmd.filename = fileName;
            cmd.datafile = fs;
            cmd.processedSizeBytes = actualBytes;
            commands.Add(cmdCount, cmd);
            cmdCount++;

            cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_PROGRAM_FLASH, null);
            cmd.responseTimeout = 120;
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Full programming sequence that also writes a new identity. Entries 1 to 6 are device
        /// name, manufacture date as DateTime, tuning factor as Single, shutdown flag, slew-rate
        /// flag and firmware path. Order: forced ping, 100 ms, force reprogram, 100 ms, ping with 6
        /// attempts of 10 s, identity, 100 ms, first chunk, flash, 100 ms, reprogram end. An empty
        /// path throws; an unknown name adds nothing.
        /// </summary>
        private void BuildProgramWithIdCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            CmdProcParameterItem key1 = null;
            CmdProcParameterItem key2 = null;
            CmdProcParameterItem key3 = null;
            CmdProcParameterItem key4 = null;
            CmdProcParameterItem key5 = null;
            CmdProcParameterItem key6 = null;
            string deviceName;
            uint iTimestampSensor = 0;
            DateTime date;
            uint tuneBits = 0;
            uint structRevision = 1;
            string fileName = string.Empty;
            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            key2 = ValidateIncomingParameter(2, name, ref cmdparam);
            key3 = ValidateIncomingParameter(3, name, ref cmdparam);
            key4 = ValidateIncomingParameter(4, name, ref cmdparam);
            key5 = ValidateIncomingParameter(5, name, ref cmdparam);
            key6 = ValidateIncomingParameter(6, name, ref cmdparam);
            fileName = (string)(key6.paramValue);

            // Checked before anything is queued, so a missing path leaves the list untouched.
            if (fileName.Equals(String.Empty) == true)
            {
                throw (new ApplicationException(log.LogMessage(null, "Parameter 'Program File Name' for 'Program Sensor' Command not found.")));
            }

            deviceName = (string)(key1.paramValue);
            string[] pathParts = fileName.Split('\\');

            int limit = pathParts.GetLength(0) - 1;
            string programFileName = pathParts[limit];

            date = (DateTime)(key2.paramValue);
            // The caller's date goes into the identity, where BuildSetDeviceIdCommand uses the
            // current time.
            iTimestampSensor = TimeConversion.ConvertToUnixTimestamp(date);

            byte[] tuneBytes = BitConverter.GetBytes((float)(key3.paramValue));
            tuneBits = BitConverter.ToUInt32(tuneBytes, 0);
            byte[] shutdownFlag = BitConverter.GetBytes((bool)(key4.paramValue));
            byte[] rateFlag = BitConverter.GetBytes((bool)(key5.paramValue));

            HWDefinition hwDef = HWConfiguration.HwDefinitionForName(deviceName);
            if (hwDef != null)
            {
                // Program the sensor with ID command

                // adding ping delays at the beginning

                CmdProcParameterList cmdparam1 = new CmdProcParameterList();
                CmdProcParameterItem param1 = new CmdProcParameterItem("Ping Count", TypeCode.Int32, 32);
                cmdparam1.Add(1, param1);
                BuildPingCommand(devid, "Ping", cmdparam1, ref commands, ref cmdCount);
                // A device that does not answer this first ping stops the list before
                // reprogramming starts.
                commands[cmdCount -1].forceTotalFailure = true;
                AddDelayCommand(100, ref commands, ref cmdCount);

                CmdProcCommand cmd1 = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_FORCE_REPROGRAM, null);
                AddCommandChannel(devid, ref cmd1);
                commands.Add(cmdCount, cmd1);
                cmdCount++;

                AddDelayCommand(100, ref commands, ref cmdCount);

                cmdparam1 = new CmdProcParameterList();
                param1 = new CmdProcParameterItem("Ping Count", TypeCode.Int32, 32);
                cmdparam1.Add(1, param1);

                BuildPingCommand(devid, "Ping", cmdparam1, ref commands, ref cmdCount);
                cmd1 = commands[cmdCount-1];
                cmd1.responseTimeout = 10;
                cmd1.retryCount = 6;
                // The preset status is overwritten, since every worker sets Busy before sending;
                // the retry count and timeout set here are what take effect.
                cmd1.status = Command.ResponseStatus.Busy;

                // Create paramter list
                param = new Byte[hwDef.fixedSize];
                int paramoffset = 0;

                byte fr = (byte)((structRevision) & 0xFF);
                param[paramoffset++] = fr;
                Command.AddParameter(ref param, ref paramoffset, hwDef.hwTargetIDNumber);
                Command.AddParameter(ref param, ref paramoffset, hwDef.hwTargetVersionNumber);
                Command.AddParameter(ref param, ref paramoffset, (uint)0);
                Command.AddParameter(ref param, ref paramoffset, iTimestampSensor);
                Command.AddParameter(ref param, ref paramoffset, tuneBits);
                Command.AddParameter(ref param, ref paramoffset, shutdownFlag[0]);
                Command.AddParameter(ref param, ref paramoffset, rateFlag[0]);

                for (int traverse = paramoffset; traverse < hwDef.fixedSize; traverse++)
                {
                    param[traverse] = 0xff;
                }

                CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_DEVICEID, param);
                AddCommandChannel(devid, ref cmd);
                commands.Add(cmdCount, cmd);
                cmdCount++;

                AddDelayCommand(100, ref commands, ref cmdCount);

                FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);

                // 4096 bytes max file size

                param = new Byte[4108];
                fs.Position = 0;
                int offset = 12;
                int actualBytes = fs.Read(param, offset, 4096);
                int lastPacket = 0;

                // now we might need to re-size the param buffer down
                // the memory was allocated for the max number of bytes we could need
                // but, if there are fewer valid entries, then we need to make the buffer smaller
                if (actualBytes < 4096)
                {
                    Byte[] temp = new Byte[actualBytes + 12];
                    System.Array.Copy(param, 12, temp, 12, actualBytes);
                    param = temp;
                    lastPacket = 1;
                }

                // Any file of at most 4096 bytes is sent as a single last packet.
                if (fs.Length <= 4096)
                {
                    lastPacket = 1;
                }

                offset = 0;
                Command.AddParameter(ref param, ref offset, lastPacket);
                Command.AddParameter(ref param, ref offset, 0);
                Command.AddParameter(ref param, ref offset, actualBytes);

                cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_PROGRAM, param);
                cmd.responseTimeout = 20;
                AddCommandChannel(devid, ref cmd);
                cmd.responseProcessor = new SetProgramResult();
                cmd.responseProcessor.Progress = this.CommandProgress;
                cmd.filename = fileName;
                cmd.datafile = fs;
                cmd.processedSizeBytes = actualBytes;
                commands.Add(cmdCount, cmd);
                cmdCount++;

                cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_PROGRAM_FLASH, null);
                cmd.responseTimeout = 120;
                AddCommandChannel(devid, ref cmd);
                commands.Add(cmdCount, cmd);
                cmdCount++;

                AddDelayCommand(100, ref commands, ref cmdCount);

                cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_REPROGRAM_END, null);
                AddCommandChannel(devid, ref cmd);
                commands.Add(cmdCount, cmd);
                cmdCount++;
            }
        }

        /// <summary>
        /// Reprograms a device from the firmware path in entry 1 without writing an identity. The
        /// file name after the last backslash can override devid: names containing one of the three
        /// markers go to fixed addresses. Order: forced ping, 100 ms, force reprogram, 100 ms, ping
        /// with 6 attempts of 10 s, first chunk, flash, 100 ms, reprogram end.
        /// </summary>
        private void BuildProgramKnownIdCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            Byte[] param = null;
            CmdProcParameterItem key1 = null;
            string fileName = string.Empty;
            int offset = 0;

            key1 = ValidateIncomingParameter(1, name, ref cmdparam);
            fileName = (string)(key1.paramValue);

            if (fileName.Equals(String.Empty) == true)
            {
                throw (new ApplicationException(log.LogMessage(null, "Parameter 'Program File Name' for 'Program Sensor' Command not found.")));
            }

            // Only backslashes split the path; a path without one yields the whole string as the
            // file name.
            string[] pathParts = fileName.Split('\\');

            int limit = pathParts.GetLength(0) - 1;
            string programFileName = pathParts[limit];

            if (programFileName.Contains("gps_imu_sensor"))
            {
                devid = 0x0064;
            }
            else if (programFileName.Contains("kestral-control"))
            {
                devid = Command.DefaultObcuAddress;
            }
            else if (programFileName.Contains("regime_sensor"))
            {
                devid = 0x0065;
            }

            // Program the sensor with ID command

            // adding ping delays at the beginning

            CmdProcParameterList cmdparam1 = new CmdProcParameterList();
            CmdProcParameterItem param1 = new CmdProcParameterItem("Ping Count", TypeCode.Int32, 32);
            cmdparam1.Add(1, param1);
            BuildPingCommand(devid, "Ping", cmdparam1, ref commands, ref cmdCount);
            commands[cmdCount -1].forceTotalFailure = true;
            AddDelayCommand(100, ref commands, ref cmdCount);

            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_FORCE_REPROGRAM, null);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;

            AddDelayCommand(100, ref commands, ref cmdCount);

            cmdparam1 = new CmdProcParameterList();
            param1 = new CmdProcParameterItem("Ping Count", TypeCode.Int32, 32);
            cmdparam1.Add(1, param1);

            BuildPingCommand(devid, "Ping", cmdparam1, ref commands, ref cmdCount);
            cmd = commands[cmdCount - 1];
            cmd.responseTimeout = 10;
            cmd.retryCount = 6;
            cmd.status = Command.ResponseStatus.Busy;

            FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);

            // 4096 bytes max file size

            param = new Byte[4108];
            fs.Position = 0;
            offset = 12;
            int actualBytes = fs.Read(param, offset, 4096);
            int lastPacket = 0;

            // now we might need to re-size the param buffer down
            // the memory was allocated for the max number of bytes we could need
            // but, if there are fewer valid entries, then we need to make the buffer smaller
            if (actualBytes < 4096)
            {
                Byte[] temp = new Byte[actualBytes + 12];
                System.Array.Copy(param, 12, temp, 12, actualBytes);
                param = temp;
                lastPacket = 1;
            }

            if (fs.Length <= 4096)
            {
                lastPacket = 1;
            }

            offset = 0;
            Command.AddParameter(ref param, ref offset, lastPacket);
            Command.AddParameter(ref param, ref offset, 0);
            Command.AddParameter(ref param, ref offset, actualBytes);

            cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_SET_PROGRAM, param);
            cmd.responseTimeout = 20;
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new SetProgramResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            cmd.filename = fileName;
            cmd.datafile = fs;
            cmd.processedSizeBytes = actualBytes;
            commands.Add(cmdCount, cmd);
            cmdCount++;

            cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_PROGRAM_FLASH, null);
            cmd.responseTimeout = 120;
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;

            AddDelayCommand(100, ref commands, ref cmdCount);

            cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_REPROGRAM_END, null);
            AddCommandChannel(devid, ref cmd);
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Starts BIT as a forced failure, waits 5 s, then reads the result. The same cmdparam
        /// serves both steps; the status builder reads only entry 1.
        /// </summary>
        private void BuildBitCommand(ushort devid, string name, CmdProcParameterList cmdparam, ref CmdProcCommandList commands, ref int cmdCount)
        {
            BuildStartBitCommand(devid, "Built In Test", cmdparam, ref commands, ref cmdCount);
            commands[cmdCount - 1].forceTotalFailure = true;
            AddDelayCommand(5000, ref commands, ref cmdCount);
            BuildGetStatusCommand(devid, "Built In Test Result", cmdparam, ref commands, ref cmdCount);
        }

        /// <summary>
        /// Reads the sensor temperature with up to 3 attempts of 3 s; TemperatureResult keeps the
        /// value for GetCurrentSensorTemp.
        /// </summary>
        private void BuildGetTempDataCommand(ushort devid, ref CmdProcCommandList commands, ref int cmdCount)
        {
            CmdProcCommand cmd = new CmdProcCommand(devid, HUMS_Command_Code.HUMSCMD_GET_TEMP_DATA, null);
            AddCommandChannel(devid, ref cmd);
            cmd.responseProcessor = new TemperatureResult();
            cmd.responseProcessor.Progress = this.CommandProgress;
            cmd.responseTimeout = 3;
            cmd.retryCount = 3;
            commands.Add(cmdCount, cmd);
            cmdCount++;
        }

        /// <summary>
        /// Case-sensitive substring tests in this order, so a name containing both 'High-Speed' and
        /// 'Tach' maps to HS_Accel. Names matching none give Unknown.
        /// </summary>
        private OBCU_DeviceType DevTypeForName(string deviceName)
        {
            OBCU_DeviceType deviceType = OBCU_DeviceType.Unknown;

            if (deviceName.Contains("High-Speed"))
            {
                deviceType = OBCU_DeviceType.HS_Accel;
            }
            else if (deviceName.Contains("Low-Speed"))
            {
                deviceType = OBCU_DeviceType.LS_Accel;
            }
            else if (deviceName.Contains("Tach"))
            {
                deviceType = OBCU_DeviceType.Tach;
            }

            return (deviceType);
        }

        /// <summary>
        /// Returns the entry for key, or throws ApplicationException when the key is absent or its
        /// value is null. The message includes the entry's name only when the key exists.
        /// </summary>
        private CmdProcParameterItem ValidateIncomingParameter(int key, string cmdName, ref CmdProcParameterList cmdparams)
        {
            bool valid = true;
            string paramName = String.Empty;
            CmdProcParameterItem param = null;

            if (cmdparams.ContainsKey(key) == true)
            {
                param = cmdparams[key];
                paramName = param.name;
                if (param.paramValue == null)
                {
                    valid = false;
                }
            }
            else
            {
                valid = false;
            }

            if (valid == false)
            {
                throw (new ApplicationException(log.LogMessage(null, "Parameter '{0}' for '{1}' Command not found.", paramName, cmdName)));
            }

            return (param);
        }

        /// <summary>
        /// Runs a list once in key order on the worker thread. Delays sleep; other commands are
        /// sent up to retryCount times, each attempt waiting for ReceiveComplete before the result
        /// processor looks at the reply. A failed command with forceTotalFailure ends the list and
        /// clears totalCommandStatus; other failures are reported and skipped. On exit it frees
        /// each port used, clears ActiveThread and sets commandCompleteSync.
        /// </summary>
        private void CommandWorker(object CmdContext)
        {
            CommandThreadState CmdState = (CommandThreadState)CmdContext;
            List<string> serialChannels = new List<string>();
            bool comError = false;
            int tryCount = 0;
            ushort sourceAddress = defaultSourceAddress;

            byte[] cmdBuffer = null;

            try
            {
                // Thread priority...
                ActiveCommandThread.Priority = ThreadPriority.Highest;

                // Assume we will succeed
                CmdState.totalCommandStatus = true;

                // Iterate over all commands until done
                int cmdTraverse = 1;
                // Count is re-read on every pass; keys must run from 1 to Count without gaps.
                while (cmdTraverse <= CmdState.commands.Count)
                {
                    // response status to busy and reset the try count
                    CmdProcCommand cmd = CmdState.commands[cmdTraverse];
                    cmd.status = Command.ResponseStatus.Busy;
                    CmdState.currentCommand = cmd;

                    tryCount = 0;
                    // Command.badByteCount is a shared static counter and is reset before each
                    // command.
                    Command.badByteCount = 0;

                    // Just some thread delaying...
                    if (cmd.command == HUMS_Command_Code.HUMSCMD_DELAY)
                    {
                        // Delay length comes from devId, as stored by AddDelayCommand.
                        ushort delayTime = cmd.devId;
                        System.Threading.Thread.Sleep(delayTime);

                        cmd.status = Command.ResponseStatus.Success;
                        // Only a delay at the end of the list produces a visible report;
                        // ReportCommandResult drops the others.
                        ReportCommandResult(cmd, (cmdTraverse == CmdState.commands.Count), false);
                    }
                    else
                    {
                        // Each distinct channel is recorded once, so it is freed exactly once at
                        // the end.
                        if (!String.IsNullOrEmpty(cmd.channel) && !serialChannels.Contains(cmd.channel) == true)
                        {
                            serialChannels.Add(cmd.channel);
                        }

                        // retryCount-- is a post-decrement: 1 allows one attempt, 60 allows 60,
                        // and 0 allows none, leaving the status Busy. The loop ends early once
                        // ReceiveComplete or the result processor sets Success.
                        while ( (cmd.status != Command.ResponseStatus.Success) && (cmd.retryCount-- > 0) )
                        {
                            // Build the command message
                            ushort cmdParamLength = 0;
                            if (cmd.cmdParam != null)
                            {
                                cmdParamLength = (ushort)cmd.cmdParam.Length;
                            }
                            cmdBuffer = Command.BuildCommand((ushort)cmd.command, cmd.cmdParam, cmdParamLength, sourceAddress, cmd.devId);

                            // Send the message
                            cmd.serialPort.Tag = CmdState;
                            // The port's Tag points ReceiveComplete at this thread's state.
                            // Resetting the event before Send keeps a signal left over from the
                            // previous command from ending this wait.
                            CmdState.commandResponseSync.Reset();
                            bool sendSuccess = cmd.serialPort.Send(cmdBuffer, cmd.responseTimeout);
                            if (sendSuccess == false)
                            {
                                ReportProgress(log.LogMessage(null, "Error Sending,  Command is being Aborted."));
                                cmd.status = Command.ResponseStatus.Fail;
                                CmdState.totalCommandStatus = false;
                                // Makes this the last command: its report is flagged as last and
                                // the increment below moves past Count.
                                cmdTraverse = CmdState.commands.Count;
                                break;
                            }

                            // Don't wait for 0xFFFF commands.  Set the status to success here.
                            if (cmd.devId == Command.BroadcastAddress)
                            {
                                // A broadcast therefore succeeds on its first attempt and never
                                // reaches the result processor.
                                cmd.status = Command.ResponseStatus.Success;
                            }
                            else
                            {
                                // No timeout of its own: release comes from ReceiveComplete, which
                                // also fires with RequestTimedOut when the port's response timer
                                // expires.
                                CmdState.commandResponseSync.WaitOne();

                                // An incomplete message means we did not timeout...
                                // Process the results...
                                if (cmd.responseProcessor != null)
                                {
                                    cmd.responseProcessor.ProcessResponse(ref CmdState, ref cmd);
                                }
                            }
                        }

                        if (cmd.responseProcessor != null)
                        {
                            // Cleanup runs once per command after all attempts, whether they
                            // succeeded or not.
                            cmd.responseProcessor.Cleanup(ref CmdState, ref cmd);
                        }

                        ReportCommandResult(cmd, (cmdTraverse == CmdState.commands.Count), false);

                        if (cmd.status != Command.ResponseStatus.Success)
                        {
                            // Without forceTotalFailure a failed command is only reported and the
                            // list goes on, leaving totalCommandStatus true.
                            if (cmd.forceTotalFailure == true)
                            {
                                CmdState.totalCommandStatus = false;
                                if (cmdTraverse < CmdState.commands.Count)
                                {
                                    // No extra abort report when the failing command was the last
                                    // one; its own failure report already carries the last-command
                                    // flag.
                                    ReportAbort();
                                }
                                break;
                            }
                        }
                    }
                    cmdTraverse++;
                }
            }
            catch (ThreadAbortException e)
            {
                // ResetAbort stops the runtime from re-raising the abort at the end of this catch,
                // so the port release and flag clearing below still run.
                Thread.ResetAbort();
                ReportUserAbort();
            }
            catch (Exception e)
            {
                // Any other exception ends the run as a failure; it is logged but not sent as
                // progress.
                CmdState.totalCommandStatus = false;
                log.LogMessage(e, "Exception in Command Processing.");
            }

            //  Free the serial ports used
            foreach (string channel in serialChannels)
            {
                SerialPortCache.FreeSerialPort(channel);
            }

            // Cleared before signalling, so a caller woken by commandCompleteSync can start the
            // next command at once.
            ActiveThread = false;
            if (CmdState.commandCompleteSync != null)
            {
                CmdState.commandCompleteSync.Set();
            }
        }

        /// <summary>
        /// Repeats the whole list until AbortCommand or a send failure, clearing the progress
        /// display and reporting a pass count at the start of each round. Every command gets one
        /// attempt per round. Failures never stop the run, and totalCommandStatus is not used.
        /// Successes are reported as in-progress, so the display never treats a pass as the end.
        /// </summary>
        private void CommandWorkerContinuous(object CmdContext)
        {
            CommandThreadState CmdState = (CommandThreadState)CmdContext;
            List<string> serialChannels = new List<string>();
            bool comError = false;
            int tryCount = 0;
            int passCount = 1;
            ushort sourceAddress = defaultSourceAddress;

            byte[] cmdBuffer = null;
            bool keepRunning = true;

            try
            {
                while (keepRunning)
                {
                    ClearProgress();
                    ReportProgress(String.Format("Pass Count: {0}", passCount++));

                    int cmdTraverse = 1;
                    while (cmdTraverse <= CmdState.commands.Count)
                    {
                        CmdProcCommand cmd = CmdState.commands[cmdTraverse];
                        cmd.status = Command.ResponseStatus.Busy;
                        // The retry loop uses up retryCount, so it is restored every pass;
                        // otherwise later passes would send nothing.
                        cmd.retryCount = 1;
                        CmdState.currentCommand = cmd;

                        tryCount = 0;
                        Command.badByteCount = 0;

                        if (cmd.command == HUMS_Command_Code.HUMSCMD_DELAY)
                        {
                            ushort delayTime = cmd.devId;
                            System.Threading.Thread.Sleep(delayTime);

                            cmd.status = Command.ResponseStatus.Success;
                            ReportCommandResult(cmd, (cmdTraverse == CmdState.commands.Count), true);
                        }
                        else
                        {

                            if (!String.IsNullOrEmpty(cmd.channel) && !serialChannels.Contains(cmd.channel) == true)
                            {
                                serialChannels.Add(cmd.channel);
                            }

                            while ((cmd.status != Command.ResponseStatus.Success) && (cmd.retryCount-- > 0))
                            {
                                // Build the command message
                                ushort cmdParamLength = 0;
                                if (cmd.cmdParam != null)
                                {
                                    cmdParamLength = (ushort)cmd.cmdParam.Length;
                                }
                                cmdBuffer = Command.BuildCommand((ushort)cmd.command, cmd.cmdParam, cmdParamLength, sourceAddress, cmd.devId);

                                // Send the message
                                cmd.serialPort.Tag = CmdState;
                                CmdState.commandResponseSync.Reset();
                                bool sendSuccess = cmd.serialPort.Send(cmdBuffer, cmd.responseTimeout);
                                if (sendSuccess == false)
                                {
                                    ReportProgress(log.LogMessage(null, "Error Sending,  Command is being Aborted."));
                                    // Ends the run after the current pass: the break only leaves
                                    // the retry loop, so the rest of this pass still runs.
                                    keepRunning = false;
                                    cmd.status = Command.ResponseStatus.Fail;
                                    ReportCommandResult(cmd, true, false);
                                    break;
                                }

                                // Don't wait for 0xFFFF commands.  Set the status to success here.
                                if (cmd.devId == Command.BroadcastAddress)
                                {
                                    cmd.status = Command.ResponseStatus.Success;
                                }
                                else
                                {
                                    CmdState.commandResponseSync.WaitOne();

                                    // An incomplete message means we did not timeout...
                                    // Process the results...
                                    if (cmd.responseProcessor != null)
                                    {
                                        cmd.responseProcessor.ProcessResponse(ref CmdState, ref cmd);
                                    }
                                }
                            }

                            ReportCommandResult(cmd, (cmdTraverse == CmdState.commands.Count), true);
                        }
                        cmdTraverse++;
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                Thread.ResetAbort();
                ReportUserAbort();
            }
            catch (Exception e)
            {
                log.LogMessage(e, "Exception in Command Processing.");
            }

            //  Free the serial ports used
            foreach (string channel in serialChannels)
            {
                SerialPortCache.FreeSerialPort(channel);
            }

            ActiveThread = false;
            if (CmdState.commandCompleteSync != null)
            {
                CmdState.commandCompleteSync.Set();
            }
        }

        /// <summary>
        /// Runs the list once with one attempt per command and never stops on a failed ping, then
        /// reports 'Bus Ping Complete'. A send failure jumps to the end of the list, and the
        /// completion message is still sent.
        /// </summary>
        private void CommandWorkerBusPing(object CmdContext)
        {
            CommandThreadState CmdState = (CommandThreadState)CmdContext;
            List<string> serialChannels = new List<string>();
            bool comError = false;
            int tryCount = 0;
            ushort sourceAddress = defaultSourceAddress;

            byte[] cmdBuffer = null;

            try
            {
                int cmdTraverse = 1;
                while (cmdTraverse <= CmdState.commands.Count)
                {
                    CmdProcCommand cmd = CmdState.commands[cmdTraverse];
                    cmd.status = Command.ResponseStatus.Busy;
                    cmd.retryCount = 1;
                    CmdState.currentCommand = cmd;

                    tryCount = 0;
                    Command.badByteCount = 0;

                    if (cmd.command == HUMS_Command_Code.HUMSCMD_DELAY)
                    {
                        ushort delayTime = cmd.devId;
                        System.Threading.Thread.Sleep(delayTime);

                        cmd.status = Command.ResponseStatus.Success;
                        ReportCommandResult(cmd, (cmdTraverse == CmdState.commands.Count), true);
                    }
                    else
                    {
                        if (!String.IsNullOrEmpty(cmd.channel) && !serialChannels.Contains(cmd.channel) == true)
                        {
                            serialChannels.Add(cmd.channel);
                        }

                        while ((cmd.status != Command.ResponseStatus.Success) && (cmd.retryCount-- > 0))
                        {
                            // Build the command message
                            ushort cmdParamLength = 0;
                            if (cmd.cmdParam != null)
                            {
                                cmdParamLength = (ushort)cmd.cmdParam.Length;
                            }
                            cmdBuffer = Command.BuildCommand((ushort)cmd.command, cmd.cmdParam, cmdParamLength, sourceAddress, cmd.devId);

                            // Send the message
                            cmd.serialPort.Tag = CmdState;
                            CmdState.commandResponseSync.Reset();
                            bool sendSuccess = cmd.serialPort.Send(cmdBuffer, cmd.responseTimeout);
                            if (sendSuccess == false)
                            {
                                ReportProgress(log.LogMessage(null, "Error Sending,  Command is being Aborted."));
                                cmd.status = Command.ResponseStatus.Fail;
                                cmdTraverse = CmdState.commands.Count;
                                break;
                            }

                            // Don't wait for 0xFFFF commands.  Set the status to success here.
                            if (cmd.devId == Command.BroadcastAddress)
                            {
                                cmd.status = Command.ResponseStatus.Success;
                            }
                            else
                            {
                                CmdState.commandResponseSync.WaitOne();

                                // An incomplete message means we did not timeout...
                                // Process the results...
                                if (cmd.responseProcessor != null)
                                {
                                    cmd.responseProcessor.ProcessResponse(ref CmdState, ref cmd);
                                }
                            }
                        }

                        ReportCommandResult(cmd, (cmdTraverse == CmdState.commands.Count), true);
                    }
                    cmdTraverse++;
                }

                EndCommand("Bus Ping Complete");
            }
            catch (ThreadAbortException e)
            {
                Thread.ResetAbort();
                ReportUserAbort();
            }
            catch (Exception e)
            {
                log.LogMessage(e, "Exception in Command Processing.");
            }

            //  Free the serial ports used
            foreach (string channel in serialChannels)
            {
                SerialPortCache.FreeSerialPort(channel);
            }

            ActiveThread = false;
            if (CmdState.commandCompleteSync != null)
            {
                CmdState.commandCompleteSync.Set();
            }
        }

        /// <summary>
        /// Resends each command with no attempt limit until it succeeds, the send fails or the user
        /// aborts. Each failed attempt is reported in continuous mode, and the display is cleared
        /// before each round. Result processors are never called, so success comes only from a
        /// valid frame in ReceiveComplete. There is no delay handling, so lists run here must not
        /// contain delay entries.
        /// </summary>
        private void CommandWorkerProbeUntilSuccess(object CmdContext)
        {
            CommandThreadState CmdState = (CommandThreadState)CmdContext;
            List<string> serialChannels = new List<string>();
            bool comError = false;
            ushort sourceAddress = defaultSourceAddress;

            byte[] cmdBuffer = null;

            bool keepProbing = true;

            try
            {
                while (keepProbing == true)
                {
                    ClearProgress();

                    int cmdTraverse = 1;
                    while (cmdTraverse <= CmdState.commands.Count)
                    {
                        CmdProcCommand cmd = CmdState.commands[cmdTraverse];
                        cmd.status = Command.ResponseStatus.Busy;
                        cmd.retryCount = 1;
                        CmdState.currentCommand = cmd;

                        Command.badByteCount = 0;

                        if (!String.IsNullOrEmpty(cmd.channel) && !serialChannels.Contains(cmd.channel) == true)
                        {
                            serialChannels.Add(cmd.channel);
                        }

                        // The retryCount set above is not consulted; the loop ends only on
                        // success, a send failure or an abort.
                        while (cmd.status != Command.ResponseStatus.Success)
                        {
                            // Build the command message
                            ushort cmdParamLength = 0;
                            if (cmd.cmdParam != null)
                            {
                                cmdParamLength = (ushort)cmd.cmdParam.Length;
                            }
                            cmdBuffer = Command.BuildCommand((ushort)cmd.command, cmd.cmdParam, cmdParamLength, sourceAddress, cmd.devId);

                            // Send the message
                            cmd.serialPort.Tag = CmdState;
                            CmdState.commandResponseSync.Reset();
                            bool sendSuccess = cmd.serialPort.Send(cmdBuffer, cmd.responseTimeout);
                            if (sendSuccess == false)
                            {
                                ReportProgress(log.LogMessage(null, "Error Sending,  Command is being Aborted."));
                                keepProbing = false;
                                cmd.status = Command.ResponseStatus.Fail;
                                ReportCommandResult(cmd, true, false);
                                break;
                            }

                            CmdState.commandResponseSync.WaitOne();

                            // An incomplete message means we did not timeout...
                            // Process the results...
                            if (cmd.status == Command.ResponseStatus.Success)
                            {
                                keepProbing = false;
                                ReportCommandResult(cmd, (cmdTraverse == CmdState.commands.Count), false);
                            }
                            else
                            {
                                ReportCommandResult(cmd, false, true);
                            }
                        }
                        cmdTraverse++;
                    }
                }

            }
            catch (ThreadAbortException e)
            {
                Thread.ResetAbort();
                ReportUserAbort();
            }
            catch (Exception e)
            {
                log.LogMessage(e, "Exception in OBCU Probe.");
            }

            //  Free the serial ports used
            foreach (string channel in serialChannels)
            {
                SerialPortCache.FreeSerialPort(channel);
            }

            ActiveThread = false;
            if (CmdState.commandCompleteSync != null)
            {
                CmdState.commandCompleteSync.Set();
            }
        }

        /// <summary>
        /// Pings candidate addresses one at a time with a 32-byte payload and a 1 s timeout until
        /// one answers. sensorProbeAll walks 0, 1, 2 and upward; otherwise the fixed list below is
        /// walked in order. Reaching 0xFFFF without an answer ends the search with a not-found
        /// report. With resetToZero, the found device is then moved to address 0 by the sequence
        /// BuildZeroAddressCommand builds.
        /// </summary>
        private void CommandWorkerProbeSensorId(object CmdContext)
        {
            CommandThreadState CmdState = (CommandThreadState)CmdContext;

            List<string> serialChannels = new List<string>();
            List<ushort> devidList = new List<ushort>();

            if (sensorProbeAll == false)
            {
                // Walked in order. 0xFFFF must stay last, because reaching it is what ends an
                // unsuccessful search.
                devidList.AddRange(new List<ushort>() { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10,
            11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21,
            22, 23, 24, 25, 50, 51, 52, 53, 54, 60,
            70, 71, 72, 73, 74, 75, 76, 77, 78, 79, 80,
            100, 101, 102, 5003, 5004, 5005, 5008, 0xFF00, 0xFFFF});
            }

            ushort sourceAddress = defaultSourceAddress;
            ushort passCount = 0;
            ushort respAddr = 0;
            bool comError = false;
            byte[] cmdBuffer = null;

            bool sendSuccess = false;
            bool keepProbing = true;
            bool sensorFound = false;

            try
            {
                while (keepProbing == true)
                {
                    ushort traverseDevId;

                    if (sensorProbeAll == true)
                    {
                        // passCount is a ushort, so the sequential walk reaches 0xFFFF and stops
                        // there after at most 65536 pings.
                        traverseDevId = passCount;
                    }
                    else
                    {
                        traverseDevId = devidList[passCount];
                    }

                    CmdProcParameterList cmdparam = new CmdProcParameterList();
                    CmdProcParameterItem param1 = new CmdProcParameterItem("Ping Count", TypeCode.Int32, 32);
                    cmdparam.Add(1, param1);

                    CmdProcCommandList commands = new CmdProcCommandList();
                    int cmdCount = 1;

                    ReportProgress(String.Format("Sending Ping Command Dev: {0}", traverseDevId));
                    BuildPingCommand(traverseDevId, "Ping", cmdparam, ref commands, ref cmdCount);

                    // Will return failure for all commands.
                    commands[cmdCount-1].responseTimeout = 1;

                    // BuildPingCommand placed the single ping at key 1 of the fresh list.
                    CmdProcCommand cmd = commands[1];
                    cmd.status = Command.ResponseStatus.Busy;
                    cmd.retryCount = 1;
                    CmdState.currentCommand = cmd;

                    Command.badByteCount = 0;

                    if (!String.IsNullOrEmpty(cmd.channel) && !serialChannels.Contains(cmd.channel) == true)
                    {
                        serialChannels.Add(cmd.channel);
                    }

                    // Build the command message
                    ushort cmdParamLength = 0;
                    if (cmd.cmdParam != null)
                    {
                        cmdParamLength = (ushort)cmd.cmdParam.Length;
                    }

                    cmdBuffer = Command.BuildCommand((ushort)cmd.command, cmd.cmdParam, cmdParamLength, sourceAddress, cmd.devId);

                    // Send the message
                    cmd.serialPort.Tag = CmdState;
                    CmdState.commandResponseSync.Reset();
                    sendSuccess = cmd.serialPort.Send(cmdBuffer, cmd.responseTimeout);
                    if (sendSuccess == false)
                    {
                        ReportProgress(log.LogMessage(null, "Error Sending,  Command is being Aborted."));
                        keepProbing = false;
                        cmd.status = Command.ResponseStatus.Fail;
                        break;
                    }

                    CmdState.commandResponseSync.WaitOne();

                    // An incomplete message means we did not timeout...
                    // Process the results...
                    if (cmd.status == Command.ResponseStatus.Success)
                    {
                        keepProbing = false;
                        sensorFound = true;
                        // The found result is flagged last only when no address reset follows it.
                        ReportCommandResult(cmd, !resetToZero, false);
                        respAddr = cmd.devId;
                    }
                    else if (traverseDevId == 0xFFFF)
                    {
                        keepProbing = false;
                        ReportCommandResult(cmd, true, false);
                        ReportProgress(String.Format("CAM ID not found within known list of CAM IDs."));
                    }
                    else
                    {
                        ReportCommandResult(cmd, false, true);
                    }


                    passCount++;
                }

                // Reset the found address to zero
                if ((resetToZero == true) && (sensorFound == true))
                {
                    CmdProcCommandList commands = new CmdProcCommandList();
                    // Starting at key 0 makes BuildZeroAddressCommand fill keys 0, 1 and 2 and
                    // leaves cmdCount at 3, matching the loop bounds below.
                    int cmdCount = 0;
                    BuildZeroAddressCommand(respAddr, ref commands, ref cmdCount);

                    for (int traverse = 0; traverse < cmdCount; traverse++)
                    {
                        CmdProcCommand cmd = commands[traverse];
                        cmd.status = Command.ResponseStatus.Busy;
                        cmd.retryCount = 1;
                        CmdState.currentCommand = cmd;

                        Command.badByteCount = 0;

                        if (!String.IsNullOrEmpty(cmd.channel) && !serialChannels.Contains(cmd.channel) == true)
                        {
                            serialChannels.Add(cmd.channel);
                        }

                        // Build the command message
                        ushort cmdParamLength = 0;
                        if (cmd.cmdParam != null)
                        {
                            cmdParamLength = (ushort)cmd.cmdParam.Length;
                        }
                        cmdBuffer = Command.BuildCommand((ushort)cmd.command, cmd.cmdParam, cmdParamLength, sourceAddress, cmd.devId);

                        // Send the message
                        cmd.serialPort.Tag = CmdState;
                        CmdState.commandResponseSync.Reset();
                        sendSuccess = cmd.serialPort.Send(cmdBuffer, cmd.responseTimeout);
                        if (sendSuccess == false)
                        {
                            ReportProgress(log.LogMessage(null, "Error Sending,  Command is being Aborted."));
                            cmd.status = Command.ResponseStatus.Fail;
                            keepProbing = true;
                            break;
                        }

                        CmdState.commandResponseSync.WaitOne();

                        // An incomplete message means we did not timeout...
                        // Process the results...
                        if (cmd.status == Command.ResponseStatus.Success)
                        {
                            // Only the final frame of the reset sequence is reported as last.
                            ReportCommandResult(cmd, traverse == cmdCount - 1, false);
                        }
                        else
                        {
                            ReportCommandResult(cmd, false, true);
                        }
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                Thread.ResetAbort();
                ReportUserAbort();
            }
            catch (Exception e)
            {
                log.LogMessage(e, "Exception in Sensor Probe.");
            }

            //  Free the serial ports used
            foreach (string channel in serialChannels)
            {
                SerialPortCache.FreeSerialPort(channel);
            }

            ActiveThread = false;
            if (CmdState.commandCompleteSync != null)
            {
                CmdState.commandCompleteSync.Set();
            }
        }

        /* SET TIME, SET CONFIG (ASSEMBLY FILE AND INIDIVUAL CONFIG), SET INDICATOR, SENSOR PROGRAM WITH ID, GET ANALOG SENSOR CONTROL, AND SENSOR ID
         * SENDING PROCESSES
         * 
         * The section has all the base command and process worker methods for sending the commands and executing the processes. Since there may be slightly
         * different ways (i.e. tools, arguments) needed for different sensors, is easier to have separate methods per command/process per device type.
         */

        private bool SendProgrammingCommand(int timeout, ref CmdProcCommandList commands, ref object CmdContext, ref List<string> serialChannels, ref int cmdCount, ref HUMS.ObcuDeviceDescription.BootRevisionInfo sensorBL, ref float tuningFactor)
        {
            // Sends the batch the caller queued (keys 1 to cmdCount - 1), then empties it and
            // resets cmdCount to 1 so the next batch starts fresh. Each command's timeout is
            // raised to at least timeout, and delays just sleep. A successful GET_DEVICEID reply
            // updates sensorBL and tuningFactor. Returns true when any non-delay command in the
            // batch ended without success.
            CommandThreadState CmdState = (CommandThreadState)CmdContext;
            ushort sourceAddress = defaultSourceAddress;
            bool comError = false;
            bool batchError = false;
            byte[] cmdBuffer = null;

            int cmdTraverse = 1;
            while (cmdTraverse < cmdCount)
            {
                CmdProcCommand cmd = commands[cmdTraverse];
                // Math.Max keeps longer timeouts set by the builders, such as 20 s for a program
                // chunk and 120 s for flashing.
                cmd.responseTimeout = Math.Max(cmd.responseTimeout, timeout);
                cmd.status = Command.ResponseStatus.Busy;
                CmdState.currentCommand = cmd;

                Command.badByteCount = 0;

                if (cmd.command == HUMS_Command_Code.HUMSCMD_DELAY)
                {
                    ushort delayTime = cmd.devId;
                    System.Threading.Thread.Sleep(delayTime);
                    cmd.status = Command.ResponseStatus.Success;
                    cmdTraverse++;
                    continue;
                }

                if (!String.IsNullOrEmpty(cmd.channel) && !serialChannels.Contains(cmd.channel) == true)
                {
                    serialChannels.Add(cmd.channel);
                }

                // retryCount is not reset here, so the builder's count applies: BuildPingCommand's
                // 1 means a single attempt unless the caller raised it.
                while ((cmd.status != Command.ResponseStatus.Success) && (cmd.retryCount-- > 0))
                {
                    // Build the command message
                    ushort cmdParamLength = 0;
                    if (cmd.cmdParam != null)
                    {
                        cmdParamLength = (ushort)cmd.cmdParam.Length;
                    }
                    cmdBuffer = Command.BuildCommand((ushort)cmd.command, cmd.cmdParam, cmdParamLength, sourceAddress, cmd.devId);

                    // Send the message
                    cmd.serialPort.Tag = CmdState;
                    CmdState.commandResponseSync.Reset();
                    bool sendSuccess = cmd.serialPort.Send(cmdBuffer, cmd.responseTimeout);
                    if (sendSuccess == false)
                    {
                        ReportProgress(log.LogMessage(null, "Error Sending,  Command is being Aborted.\n"));
                        cmd.status = Command.ResponseStatus.Fail;
                        comError = true;
                    }

                    // Don't wait for 0xFFFF commands.  Set the status to success here.
                    if (cmd.devId == Command.BroadcastAddress)
                    {
                        cmd.status = Command.ResponseStatus.Success;
                        ReportProgress(String.Format("{0} : {1} Command Sent.\n", System.DateTime.Now.ToString(), Command.GetFriendlyName(cmd.command)));
                        comError = false;
                    }
                    else
                    {
                        CmdState.commandResponseSync.WaitOne();

                        // An incomplete message means we did not timeout...
                        // Process the results...
                        if (cmd.responseProcessor != null)
                        {
                            cmd.responseProcessor.ProcessResponse(ref CmdState, ref cmd);
                        }
                    }

                }

                if (cmd.status == Command.ResponseStatus.Success)
                {
                    DeviceIdResult deviceIdResult;

                    // Runs for each successful identity read; the caller ends up with the values
                    // read after the last one.
                    if (cmd.command == HUMS_Command_Code.HUMSCMD_GET_DEVICEID)
                    {
                        deviceIdResult = (DeviceIdResult)cmd.responseProcessor;
                        sensorBL = deviceIdResult.GetCurrentBootloader();
                        tuningFactor = deviceIdResult.GetCurrentTuningFactor();
                    }

                    ReportProgress(String.Format("{0} : {1} Command Succeeded for device on CAM ID {2}.\n", System.DateTime.Now.ToString(), Command.GetFriendlyName(cmd.command), cmd.devId));
                    comError = false;
                }
                else
                {
                    ReportProgress(String.Format("{0} : {1} Command Failed for device on CAM ID {2}.\n", System.DateTime.Now.ToString(), Command.GetFriendlyName(cmd.command), cmd.devId));
                    comError = true;
                    batchError = true;
                }

                if (cmd.responseProcessor != null)
                {
                    cmd.responseProcessor.Cleanup(ref CmdState, ref cmd);
                }

                cmdTraverse++;
            }

            cmdCount = 1;
            commands.Clear();

            return (comError || batchError);
        }

        /// <summary>
        /// Programs one sensor in batches, each sent through SendProgrammingCommand and run only if
        /// the previous one succeeded. Order: ping, identity read, firmware target from the
        /// bootloader and deviceTypeProgramming, firmware file, force reprogram, ping retried for
        /// the device's return, identity write, first chunk with flash, reprogram end. Popups
        /// report incompatibility, missing firmware and the outcome, and EndCommand closes the run.
        /// </summary>
        private void CommandWorkerSensorProgram(object CmdContext)
        {
            CommandThreadState CmdState = (CommandThreadState)CmdContext;

            // Variables for the whole process
            List<string> serialChannels = new List<string>();
            bool comError = false;
            bool keepProgramming = false;

            ushort devId = (ushort)CmdState.devid;
            string deviceName = "";
            int responseTimeout = 5;

            int hwTarget = 0;
            string filepath = null;
            HUMS.ObcuDeviceDescription.BootRevisionInfo sensorBL = new HUMS.ObcuDeviceDescription.BootRevisionInfo();
            float tuningFactor = 0.0f;

            try
            {
                CmdProcCommandList commands = new CmdProcCommandList();
                int cmdCount = 1;

                // Ping and Get Device Identity Commands.
                CmdProcParameterList cmdparam = new CmdProcParameterList();
                CmdProcParameterItem param1 = new CmdProcParameterItem("Ping Count", TypeCode.Int32, 32);
                cmdparam.Add(1, param1);
                ReportProgress(String.Format("Sending Ping Command Dev: {0}", devId));
                BuildPingCommand(devId, "Ping", cmdparam, ref commands, ref cmdCount);
                // The timeout is 5 s for these first batches. From the post-reprogram ping onward
                // it is 10 s and stays there for every later batch.
                comError = SendProgrammingCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref sensorBL, ref tuningFactor);

                if (comError == false)
                {
                    ReportProgress(String.Format("Sending Get Device Identity Command Dev: {0}", devId));
                    BuildGetDeviceIdCommand(devId, ref commands, ref cmdCount);
                    comError = SendProgrammingCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref sensorBL, ref tuningFactor);
                }

                // grabs appropriate firmware
                if (comError == false)
                {
                    // A target of 0 means the bootloader and the requested device type do not
                    // match.
                    hwTarget = HUMS.Configuration.HWConfiguration.HwTargetforDeviceandBootloader((Int32)sensorBL.HwTarget, deviceTypeProgramming);
                    if (hwTarget == 0)
                    {
                        comError = true;
                        DisplayPopup("Error: Firmware selected incompatible with Bootloader on device!", "Programming Error", MessageBoxIcon.Error);
                    }
                }

                if (comError == false)
                {
                    // Looks up a file for the target in the fixed firmware folder; no match leaves
                    // filepath null.
                    filepath = SelectFirmware(hwTarget);
                    if (filepath == null)
                    {
                        comError = true;
                        DisplayPopup("Error: No firmware available for sensor. Please check C:/OBCU_SIM/firmware to confirm all firmware is present.", "Programming Error", MessageBoxIcon.Error);
                    }
                }

                // begin re-program process
                if (comError == false)
                {
                    CmdProcCommand cmd = new CmdProcCommand(devId, HUMS_Command_Code.HUMSCMD_FORCE_REPROGRAM, null);
                    AddCommandChannel(devId, ref cmd);
                    // Post-increment adds at the current key and advances cmdCount, the same
                    // bookkeeping the Build helpers do.
                    commands.Add(cmdCount++, cmd);
                    AddDelayCommand(100, ref commands, ref cmdCount);
                    comError = SendProgrammingCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref sensorBL, ref tuningFactor);
                }

                // ping again until we get a response
                if (comError == false)
                {
                    // From here on, the reprogram-end frame is sent even if a later step fails.
                    keepProgramming = true;
                    CmdProcParameterList cmdparam1 = new CmdProcParameterList();
                    CmdProcParameterItem param2 = new CmdProcParameterItem("Ping Count", TypeCode.Int32, 32);
                    cmdparam1.Add(1, param2);
                    BuildPingCommand(devId, "Ping", cmdparam1, ref commands, ref cmdCount);
                    CmdProcCommand pingCmd = commands[cmdCount - 1];
                    responseTimeout = 10;
                    pingCmd.retryCount = 6;
                    pingCmd.status = Command.ResponseStatus.Busy;
                    comError = SendProgrammingCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref sensorBL, ref tuningFactor);
                }

                //Get Tuning factor if needed
                if (comError == false)
                {
                    // Otherwise the tuning factor read from the device's identity earlier is
                    // written back unchanged.
                    if (resetTuningFactor == true)
                    {
                        tuningFactor = 1.0f;
                    }
                }

                // Set Device ID and wait for delay
                if (comError == false)
                {
                    Byte[] param = null;
                    int paramoffset = 0;

                    const uint fr = 1;
                    uint tuneBits = 0;

                    DateTime date = DateTime.Now;
                    uint iTime = TimeConversion.ConvertToUnixTimestamp(date);

                    byte[] tuneBytes = BitConverter.GetBytes(tuningFactor);
                    tuneBits = BitConverter.ToUInt32(tuneBytes, 0);
                    byte[] shutdownFlag = BitConverter.GetBytes(terminateSensor);
                    byte[] rateFlag = BitConverter.GetBytes(setSlewRateSlow);

                    HWDefinition hwDef = HWConfiguration.HWDefinitionForTarget(hwTarget);

                    param = new Byte[hwDef.fixedSize];

                    param[paramoffset++] = (byte)((fr) & 0xFF);
                    // The record takes the target resolved from the bootloader, not one from a
                    // name-based hardware definition.
                    Command.AddParameter(ref param, ref paramoffset, (ushort)hwTarget);
                    Command.AddParameter(ref param, ref paramoffset, hwDef.hwTargetVersionNumber);
                    Command.AddParameter(ref param, ref paramoffset, (uint)0);
                    Command.AddParameter(ref param, ref paramoffset, iTime);
                    Command.AddParameter(ref param, ref paramoffset, tuneBits);
                    Command.AddParameter(ref param, ref paramoffset, shutdownFlag[0]);
                    Command.AddParameter(ref param, ref paramoffset, rateFlag[0]);

                    for (int rem = paramoffset; rem < hwDef.fixedSize; rem++)
                    {
                        param[rem] = 0xFF;
                    }

                    CmdProcCommand cmd = new CmdProcCommand(devId, HUMS_Command_Code.HUMSCMD_SET_DEVICEID, param);
                    AddCommandChannel(devId, ref cmd);
                    commands.Add(cmdCount++, cmd);
                    AddDelayCommand(100, ref commands, ref cmdCount);
                    comError = SendProgrammingCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref sensorBL, ref tuningFactor);
                }

                // Set up program sensor command
                if (comError == false)
                {
                    Byte[] param = null;
                    int paramoffset = 0;

                    // Only queued here; the next block adds the flash command and sends both in
                    // one batch.
                    FileStream fs = new System.IO.FileStream(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);

                    // 4096 bytes max file size
                    param = new byte[4108];
                    fs.Position = 0;

                    paramoffset = 12;
                    int actualBytes = fs.Read(param, paramoffset, 4096);
                    int lastPacket = 0;

                    // now we might need to re-size the param buffer down
                    // the memory was allocated for the max number of bytes we could need
                    // but, if there are fewer valid entries, then we need to make the buffer smaller
                    if (actualBytes < 4096)
                    {
                        byte[] temp = new Byte[actualBytes + 12];
                        System.Array.Copy(param, 12, temp, 12, actualBytes);
                        param = temp;
                        lastPacket = 1;
                    }

                    if (fs.Length <= 4096)
                    {
                        lastPacket = 1;
                    }

                    paramoffset = 0;
                    Command.AddParameter(ref param, ref paramoffset, lastPacket);
                    Command.AddParameter(ref param, ref paramoffset, 0);
                    Command.AddParameter(ref param, ref paramoffset, actualBytes);

                    CmdProcCommand cmd = new CmdProcCommand(devId, HUMS_Command_Code.HUMSCMD_SET_PROGRAM, param);
                    cmd.responseTimeout = 20;
                    AddCommandChannel(devId, ref cmd);
                    cmd.responseProcessor = new SetProgramResult();
                    cmd.responseProcessor.Progress = this.CommandProgress;
                    cmd.filename = filepath;
                    cmd.datafile = fs;
                    cmd.processedSizeBytes = actualBytes;
                    commands.Add(cmdCount++, cmd);
                }

                // Program sensor but need extra long response timeout
                if (comError == false)
                {
                    CmdProcCommand cmd = new CmdProcCommand(devId, HUMS_Command_Code.HUMSCMD_PROGRAM_FLASH, null);
                    cmd.responseTimeout = 120;
                    AddCommandChannel(devId, ref cmd);
                    commands.Add(cmdCount++, cmd);
                    AddDelayCommand(100, ref commands, ref cmdCount);
                    comError = SendProgrammingCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref sensorBL, ref tuningFactor);
                }

                // Re-program end command
                if (keepProgramming == true)
                {
                    CmdProcCommand cmd = new CmdProcCommand(devId, HUMS_Command_Code.HUMSCMD_REPROGRAM_END, null);
                    AddCommandChannel(devId, ref cmd);
                    commands.Add(cmdCount++, cmd);
                    // Its result is ignored; comError still reflects the earlier steps when the
                    // outcome popup is chosen.
                    SendProgrammingCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref sensorBL, ref tuningFactor);
                }

                if (comError == false)
                {
                    DisplayPopup("Sensor Programmed Successfully", "Success", MessageBoxIcon.Asterisk);
                }
                else
                {
                    DisplayPopup("ERROR: Sensor Programming FAILED", "FAIL", MessageBoxIcon.Error);
                }

                EndCommand("Sensor Programming Process Complete");
            }
            catch (ThreadAbortException e)
            {
                Thread.ResetAbort();
                ReportUserAbort();
            }
            catch (Exception e)
            {
                log.LogMessage(e, "Exception in Sensor Programming.");
                ReportProgress(String.Format("{0} : ERROR - Sensor Programming Process Failed for CAM ID: {1}.\n", System.DateTime.Now.ToString(), devId));
                ReportAbort();
            }

            //  Free the serial ports used
            foreach (string channel in serialChannels)
            {
                SerialPortCache.FreeSerialPort(channel);
            }

            ActiveThread = false;
            if (CmdState.commandCompleteSync != null)
            {
                CmdState.commandCompleteSync.Set();
            }
        }

        /// <summary>
        /// Maps a hardware target number to a file-name pattern and returns the first match in the
        /// fixed firmware folder. Returns null when the target is not listed or nothing matches.
        /// With several matches, the first in Directory.GetFiles order is used. A missing folder
        /// throws DirectoryNotFoundException, which the calling worker reports as a failed run.
        /// </summary>
        private string SelectFirmware(int hwTarget)
        {
            string selectedfirmware = null;
            string directory = @"C:\OBCU_SIM\firmware";

            if (hwTarget == 19)
            {
                string[] entries = Directory.GetFiles(directory, "*analog-sensor-v*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 7)
            {
                string[] entries = Directory.GetFiles(directory, "*arinc-sensor-v*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 24)
            {
                string[] entries = Directory.GetFiles(directory, "*flutter-sensor-v*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 2)
            {
                string[] entries = Directory.GetFiles(directory, "*hi-speed-sensor-v*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 4)
            {
                string[] entries = Directory.GetFiles(directory, "*tach-sensor-v*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 18)
            {
                string[] entries = Directory.GetFiles(directory, "*tracker-if-sensor-v*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 23)
            {
                string[] entries = Directory.GetFiles(directory, "*triax2-sensor-v*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 31)
            {
                string[] entries = Directory.GetFiles(directory, "*flutter-sensor-rx66n*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 28)
            {
                string[] entries = Directory.GetFiles(directory, "*hi-speed-sensor-rx66n*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 30)
            {
                string[] entries = Directory.GetFiles(directory, "*tach-sensor-rx66n*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 34)
            {
                string[] entries = Directory.GetFiles(directory, "*tracker-if-sensor-rx66n*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 32)
            {
                string[] entries = Directory.GetFiles(directory, "*triax2-sensor-rx66n*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 39)
            {
                string[] entries = Directory.GetFiles(directory, "*tach-dual-sensor-rx66n*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 21)
            {
                string[] entries = Directory.GetFiles(directory, "*kestral-control-rx71m*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 5)
            {
                string[] entries = Directory.GetFiles(directory, "*gps_imu_sensor*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 14)
            {
                string[] entries = Directory.GetFiles(directory, "*regime_sensor*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 42)
            {
                string[] entries = Directory.GetFiles(directory, "*kestral-secure-control-rx71m*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 36)
            {
                string[] entries = Directory.GetFiles(directory, "*kestral-control-g3-rx71m*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 38)
            {
                string[] entries = Directory.GetFiles(directory, "*state-sensor-g3*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 37)
            {
                string[] entries = Directory.GetFiles(directory, "*regime-sensor-g3*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }
            else if (hwTarget == 43)
            {
                string[] entries = Directory.GetFiles(directory, "*kestral-secure-control-g3-rx71m*");
                selectedfirmware = entries.Length > 0 ? entries[0] : null;
            }

            return selectedfirmware;
        }

        /// <summary>
        /// Sends a batch with one attempt per command and every timeout set to exactly timeout,
        /// then empties it and resets cmdCount to 1. A progress line is written for every command.
        /// The return follows the last non-delay command, so a failure followed by a success in the
        /// same batch returns false.
        /// </summary>
        private bool SendAnalogCommand(int timeout, ref CmdProcCommandList commands, ref object CmdContext, ref List<string> serialChannels, ref int cmdCount)
        {
            CommandThreadState CmdState = (CommandThreadState)CmdContext;
            ushort sourceAddress = defaultSourceAddress;
            bool comError = false;
            byte[] cmdBuffer = null;

            int cmdTraverse = 1;
            while (cmdTraverse < cmdCount)
            {
                CmdProcCommand cmd = commands[cmdTraverse];
                cmd.responseTimeout = timeout;
                cmd.status = Command.ResponseStatus.Busy;
                cmd.retryCount = 1;
                CmdState.currentCommand = cmd;

                Command.badByteCount = 0;

                if (cmd.command == HUMS_Command_Code.HUMSCMD_DELAY)
                {
                    ushort delayTime = cmd.devId;
                    System.Threading.Thread.Sleep(delayTime);

                    cmd.status = Command.ResponseStatus.Success;
                    cmdTraverse++;
                    continue;
                }

                if (!String.IsNullOrEmpty(cmd.channel) && !serialChannels.Contains(cmd.channel) == true)
                {
                    serialChannels.Add(cmd.channel);
                }

                // Build the command message
                ushort cmdParamLength = 0;
                if (cmd.cmdParam != null)
                {
                    cmdParamLength = (ushort)cmd.cmdParam.Length;
                }
                cmdBuffer = Command.BuildCommand((ushort)cmd.command, cmd.cmdParam, cmdParamLength, sourceAddress, cmd.devId);

                // Send the message
                cmd.serialPort.Tag = CmdState;
                CmdState.commandResponseSync.Reset();
                bool sendSuccess = cmd.serialPort.Send(cmdBuffer, cmd.responseTimeout);
                if (sendSuccess == false)
                {
                    ReportProgress(log.LogMessage(null, "Error Sending,  Command is being Aborted.\n"));
                    cmd.status = Command.ResponseStatus.Fail;
                    comError = true;
                }

                // Don't wait for 0xFFFF commands.  Set the status to success here.
                if (cmd.devId == Command.BroadcastAddress)
                {
                    cmd.status = Command.ResponseStatus.Success;
                    ReportProgress(String.Format("{0} : {1} Command Sent.\n", System.DateTime.Now.ToString(), Command.GetFriendlyName(cmd.command)));
                    comError = false;
                }
                else
                {
                    CmdState.commandResponseSync.WaitOne();

                    if (cmd.responseProcessor != null)
                    {
                        cmd.responseProcessor.ProcessResponse(ref CmdState, ref cmd);
                    }

                    if (cmd.status == Command.ResponseStatus.Success)
                    {
                        ReportProgress(String.Format("{0} : {1} Command Succeeded for device on CAM ID {2}.\n", System.DateTime.Now.ToString(), Command.GetFriendlyName(cmd.command), cmd.devId));
                        comError = false;
                    }
                    else
                    {
                        ReportProgress(String.Format("{0} : {1} Command Failed for device on CAM ID {2}.\n", System.DateTime.Now.ToString(), Command.GetFriendlyName(cmd.command), cmd.devId));
                        comError = true;
                    }
                }

                if (cmd.responseProcessor != null)
                {
                    cmd.responseProcessor.Cleanup(ref CmdState, ref cmd);
                }

                cmdTraverse++;
            }

            cmdCount = 1;
            commands.Clear();

            return (comError);
        }

        /// <summary>
        /// Interactive analog calibration for one device. Steps: reset stored calibration,
        /// broadcast time, send assembly and device configuration, prompt and collect the zero
        /// reading. The signal generator is then set up, automatically when it connects and
        /// otherwise by listing the required settings. A second prompt precedes the triggered
        /// reading, and the new calibration values are read back. Each step runs only if the
        /// previous batch succeeded; a failure is reported and aborts the run.
        /// </summary>
        private void CommandWorkerAnalogCalibration(object CmdContext)
        {
            CommandThreadState CmdState = (CommandThreadState)CmdContext;

            // Variables for the whole process
            List<string> serialChannels = new List<string>();
            bool comError = false;
            ushort devId = (ushort)CmdState.devid;
            string popupMessage = "";
            int responseTimeout = 5;
            bool generatorConnected = false;

            try
            {
                CmdProcCommandList commands = new CmdProcCommandList();
                int cmdCount = 1;

                // Reset old CAL data
                ReportProgress(String.Format("{0} : Sending Reset Calibration Command Dev\n", System.DateTime.Now.ToString()));
                BuildResetCalDataCommand(devId, ref commands, ref cmdCount);
                comError = SendAnalogCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount);

                // Set time
                if (comError == false)
                {
                    ReportProgress(String.Format("{0} : Sending Set Time Command Dev\n", System.DateTime.Now.ToString()));
                    BuildSetTimeCommand(devId, ref commands, ref cmdCount);
                    comError = SendAnalogCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount);
                }

                // config for sensor
                if (comError == false)
                {
                    ReportProgress(String.Format("{0} : Sending Set Config Command on CAM ID: {1}\n", System.DateTime.Now.ToString(), devId));

                    if (ObcuDeviceConfiguration.AssemblyConfig() != String.Empty)
                    {
                        BuildSetAssemblyConfigCommand(devId, ref commands, ref cmdCount);
                    }
                    else
                    {
                        BuildSetDeviceAssemblyConfigCommand(devId, ref commands, ref cmdCount);
                    }
                    AddDelayCommand(100, ref commands, ref cmdCount);
                    comError = SendAnalogCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount);

                    if (comError == false)
                    {
                        BuildSetDeviceConfigCommand(devId, ref commands, ref cmdCount);
                        AddDelayCommand(100, ref commands, ref cmdCount);
                        comError = SendAnalogCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount);
                    }
                }

                // Collect 0
                if (comError == false)
                {
                    DisplayPopup("Turn OFF Signal Generator and Put DC Switch in OFF Position\n\nPress OK when done and the next calibration step will send.", "Calibration 0 Collect", MessageBoxIcon.Warning);
                    // Collect steps get 60 s per command; the read-back afterwards returns to 5 s.
                    responseTimeout = 60;
                    ReportProgress(String.Format("{0} : Sending Collect 0 Data Command on CAM ID: {1}\n", System.DateTime.Now.ToString(), devId));

                    // The 3 s pause runs after the operator presses OK and before the step frame
                    // is sent, in the same batch.
                    AddDelayCommand(3000, ref commands, ref cmdCount);
                    BuildAnaCalStep1Command(devId, ref commands, ref cmdCount);
                    comError = SendAnalogCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount);
                }

                // Signal generator setup and Collect 100/Triggered
                if (comError == false)
                {
                    DisplayPopup("Turn ON Signal Generator.", "Signal Generator On", MessageBoxIcon.Warning);

                    SignalGenerator generator = new SignalGenerator();
                    generatorConnected = generator.Connect();

                    if ( generatorConnected == true )
                    {
                        bool dualchannel = false;
                        uint channel1Freq = 0;
                        uint channel2Freq = 0;

                        // Channel 1's frequency comes from the entry on generator channel 1, and
                        // any entry on channel 2 switches the generator to dual-channel mode.
                        // Entries on other channels are ignored here, and with several entries on
                        // one channel the last wins.
                        foreach (AnalogCalibrationChannel ch in ObcuDeviceConfiguration.GetAnalogCalibrationConfig(devId))
                        {
                            if (ch.generatorChannel == 1)
                            {
                                channel1Freq = ch.inputValue;
                            }

                            if (ch.generatorChannel == 2)
                            {
                                dualchannel = true;
                                channel2Freq = ch.inputValue;
                            }
                        }

                        generator.Initialize(dualchannel);
                        generator.SetChannel1Frequency(channel1Freq);
                        generator.SetChannel2Frequency(channel2Freq);

                        popupMessage = "Signal Generator has been Automatically Configured\n\n";
                        popupMessage += "Please Check Generator Screen and Validate Settings are Correct";
                        generator.Disconnect();
                    }
                    else
                    {
                        popupMessage = "Set up Signal Generator with the following Values\n\n";
                        foreach (AnalogCalibrationChannel ch in ObcuDeviceConfiguration.GetAnalogCalibrationConfig(devId))
                        {
                            // Entries on generator channel 0 are listed by description without a
                            // channel heading.
                            if (ch.generatorChannel != 0)
                                popupMessage += string.Format("Signal Generator Channel {0}:\n", ch.generatorChannel);

                            popupMessage = popupMessage + ch.description + "\n\n";
                        }
                    }

                    DisplayPopup(popupMessage, "Calibration 100 Setup", MessageBoxIcon.Warning);

                    popupMessage = "Please put the DC switch in the ON position.\n\n";
                    popupMessage += "Press OK when done and the next command will send";
                    DisplayPopup(popupMessage, "Calibration 100 Collect", MessageBoxIcon.Warning);

                    ReportProgress(String.Format("{0} : Sending Collect Triggered (100) Data Command on CAM ID: {1}\n", System.DateTime.Now.ToString(), devId));
                    AddDelayCommand(3000, ref commands, ref cmdCount);
                    BuildAnaCalStep2Command(devId, ref commands, ref cmdCount);
                    comError = SendAnalogCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount);
                }

                // Get Data
                if (comError == false)
                {
                    responseTimeout = 5;
                    ReportProgress(String.Format("{0} : Sending Get Analog Calibration Values Command on CAM ID: {1}\n", System.DateTime.Now.ToString(), devId));
                    BuildGetCalDataCommand(devId, ref commands, ref cmdCount);
                    comError = SendAnalogCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount);
                    // EndCommand is sent even when the read-back failed; the failure report below
                    // then follows it.
                    EndCommand("Analog Calibration Process Complete");
                }

                if (comError == true)
                {
                    ReportProgress(String.Format("{0} : ERROR - Analog Calibration Process Failed on CAM ID: {1}.\n", System.DateTime.Now.ToString(), devId));
                    ReportAbort();
                }
            }
            catch (ThreadAbortException e)
            {
                Thread.ResetAbort();
                ReportUserAbort();
            }
            catch (Exception e)
            {
                log.LogMessage(e, "Exception in Analog Calibration.");
                ReportProgress(String.Format("{0} : ERROR - Analog Calibration Process Failed on CAM ID: {1}.\n", System.DateTime.Now.ToString(), devId));
                ReportAbort();
            }

            //  Free the serial ports used
            foreach (string channel in serialChannels)
            {
                SerialPortCache.FreeSerialPort(channel);
            }

            ActiveThread = false;
            if (CmdState.commandCompleteSync != null)
            {
                CmdState.commandCompleteSync.Set();
            }
        }

        /// <summary>
        /// Shows a modal OK box on whichever thread calls it, usually a worker, which blocks until
        /// the operator answers. DefaultDesktopOnly shows it without an owner window.
        /// </summary>
        private void DisplayPopup(string message, string caption, MessageBoxIcon icon)
        {
            MessageBox.Show(
            message,
            caption,
            MessageBoxButtons.OK,
            icon,
            MessageBoxDefaultButton.Button1,
            MessageBoxOptions.DefaultDesktopOnly);
        }

        /// <summary>
        /// Batch sender for the high-speed procedures: each timeout is replaced by timeout, delays
        /// sleep, and attempts follow the builder's retryCount. A successful identity read updates
        /// sensorMfgInfo and a successful temperature read updates temperature. Broadcasts are not
        /// judged. Empties the batch and resets cmdCount to 1. The return follows the last
        /// non-broadcast, non-delay command.
        /// </summary>
        private bool SendHiSpeedCalCommand(int timeout, ref CmdProcCommandList commands, ref object CmdContext, ref List<string> serialChannels, ref int cmdCount, ref float temperature, ref DeviceMfgInfo sensorMfgInfo)
        {
            CommandThreadState CmdState = (CommandThreadState)CmdContext;
            ushort sourceAddress = defaultSourceAddress;
            bool comError = false;
            byte[] cmdBuffer = null;

            int cmdTraverse = 1;
            while (cmdTraverse < cmdCount)
            {
                CmdProcCommand cmd = commands[cmdTraverse];
                cmd.responseTimeout = timeout;
                cmd.status = Command.ResponseStatus.Busy;
                CmdState.currentCommand = cmd;

                Command.badByteCount = 0;

                if (cmd.command == HUMS_Command_Code.HUMSCMD_DELAY)
                {
                    ushort delayTime = cmd.devId;
                    System.Threading.Thread.Sleep(delayTime);

                    cmd.status = Command.ResponseStatus.Success;
                    cmdTraverse++;
                    continue;
                }

                if (!String.IsNullOrEmpty(cmd.channel) && !serialChannels.Contains(cmd.channel) == true)
                {
                    serialChannels.Add(cmd.channel);
                }

                while ((cmd.status != Command.ResponseStatus.Success) && (cmd.retryCount-- > 0))
                {
                    // Build the command message
                    ushort cmdParamLength = 0;
                    if (cmd.cmdParam != null)
                    {
                        cmdParamLength = (ushort)cmd.cmdParam.Length;
                    }
                    cmdBuffer = Command.BuildCommand((ushort)cmd.command, cmd.cmdParam, cmdParamLength, sourceAddress, cmd.devId);

                    // Send the message
                    cmd.serialPort.Tag = CmdState;
                    CmdState.commandResponseSync.Reset();
                    bool sendSuccess = cmd.serialPort.Send(cmdBuffer, cmd.responseTimeout);
                    if (sendSuccess == false)
                    {
                        ReportProgress(log.LogMessage(null, "Error Sending,  Command is being Aborted.\n"));
                        cmd.status = Command.ResponseStatus.Fail;
                        comError = true;
                    }

                    // Don't wait for 0xFFFF commands.  Set the status to success here.
                    if (cmd.devId == Command.BroadcastAddress)
                    {
                        cmd.status = Command.ResponseStatus.Success;
                        ReportProgress(String.Format("{0} : {1} Command Sent.\n", System.DateTime.Now.ToString(), Command.GetFriendlyName(cmd.command)));
                        comError = false;
                    }
                    else
                    {
                        CmdState.commandResponseSync.WaitOne();

                        // An incomplete message means we did not timeout...
                        // Process the results...
                        if (cmd.responseProcessor != null)
                        {
                            cmd.responseProcessor.ProcessResponse(ref CmdState, ref cmd);
                        }
                    }

                }

                if (cmd.devId != Command.BroadcastAddress)
                {
                    if (cmd.status == Command.ResponseStatus.Success)
                    {
                        if (cmd.command == HUMS_Command_Code.HUMSCMD_GET_DEVICEID)
                        {
                            sensorMfgInfo = cmd.responseProcessor.GetCurrentDeviceManufacturingInfo();
                        }

                        if (cmd.command == HUMS_Command_Code.HUMSCMD_GET_TEMP_DATA)
                        {
                            temperature = cmd.responseProcessor.GetCurrentSensorTemp();
                        }

                        ReportProgress(String.Format("{0} : {1} Command Succeeded for device on CAM ID {2}.\n", System.DateTime.Now.ToString(), Command.GetFriendlyName(cmd.command), cmd.devId));
                        comError = false;
                    }
                    else
                    {
                        ReportProgress(String.Format("{0} : {1} Command Failed for device on CAM ID {2}.\n", System.DateTime.Now.ToString(), Command.GetFriendlyName(cmd.command), cmd.devId));
                        comError = true;
                    }
                }

                if (cmd.responseProcessor != null)
                {
                    cmd.responseProcessor.Cleanup(ref CmdState, ref cmd);
                }

                cmdTraverse++;
            }

            cmdCount = 1;
            commands.Clear();

            return (comError);
        }
        
        /// <summary>
        /// Pre-pot test for a high-speed sensor. After a ping and an identity check that the stored
        /// tuning factor is 1, it reads the temperature and captures 4 s at 5859 Hz in the UP
        /// position (mode 1). It repeats in the DOWN position (mode 2) once the two temperatures
        /// differ by at most 5. The tuning factor is computed without an orientation check and
        /// passes when strictly between 200 and 450. Nothing is written to the device.
        /// </summary>
        private void CommandWorkerHiSpeedPrePotTest(object CmdContext)
        {
            const int minTuningFactor = 200;
            const int maxTuningFactor = 450;
            const int okTempDiff = 5;

            CommandThreadState CmdState = (CommandThreadState)CmdContext;
            List<string> serialChannels = new List<string>();
            ushort devId = (ushort)CmdState.devid;
            HUMS.ObcuDeviceDescription.DeviceMfgInfo sensorMfgInfo = new HUMS.ObcuDeviceDescription.DeviceMfgInfo();
            bool comError = false;
            string finalMessage = "";
            int responseTimeout = 5;

            double calcTune = 0;
            float tempUp = 0;
            float tempDown = 0;

            try
            {
                CmdProcCommandList commands = new CmdProcCommandList();
                int cmdCount = 1;

                // Ping and Get Device Identity Commands.
                CmdProcParameterList cmdparam = new CmdProcParameterList();
                CmdProcParameterItem param1 = new CmdProcParameterItem("Ping Count", TypeCode.Int32, 32);
                cmdparam.Add(1, param1);
                ReportProgress(String.Format("Sending Ping Command Dev: {0}", devId));
                BuildPingCommand(devId, "Ping", cmdparam, ref commands, ref cmdCount);
                comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);

                if (comError == false)
                {
                    ReportProgress(String.Format("Sending Get Device Identity Command Dev: {0}", devId));
                    BuildGetDeviceIdCommand(devId, ref commands, ref cmdCount);
                    comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);

                    // The measurement requires a stored tuning factor of exactly 1.
                    if (sensorMfgInfo.TuningData != 1)
                    {
                        comError = true;
                        DisplayPopup("Tuning Factor not set to 1, please reset Device Identity and try Again.", "Tuning Factor != 1", MessageBoxIcon.Error);
                    }
                }

                // UP position and acquire data
                if (comError == false)
                {
                    const string sampleCaptionUD = "command";
                    // Wait after the start broadcast: 5000 ms, one second more than the 4 s
                    // capture.
                    const ushort sampleDelayUD = 5000;

                    DisplayPopup("Place Device In UP Position\n\nPress OK when done and the next command will send.", "Calibration UP Collect", MessageBoxIcon.Warning);

                    CmdProcCommand cmd = new CmdProcCommand(devId, HUMS_Command_Code.HUMSCMD_GET_TEMP_DATA, null);
                    AddCommandChannel(devId, ref cmd);
                    cmd.responseProcessor = new TemperatureResult();
                    cmd.responseProcessor.Progress = this.CommandProgress;
                    cmd.retryCount = 3;
                    commands.Add(cmdCount++, cmd);

                    comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    if (comError == false)
                    {
                        cmdparam = new CmdProcParameterList();
                        // Entries for BuildAcquisitionSetupCommand: 5859 Hz for 4 s, 23436
                        // samples. Entry 3 is read only for Tracker devices.
                        CmdProcParameterItem param2 = new CmdProcParameterItem("Sample Rate", TypeCode.Single, 5859f);
                        cmdparam.Add(1, param2);

                        CmdProcParameterItem param3 = new CmdProcParameterItem("Sample Time", TypeCode.Single, 4f);
                        cmdparam.Add(2, param3);

                        CmdProcParameterItem param4 = new CmdProcParameterItem("RPM Percent", TypeCode.Single, 20f);
                        cmdparam.Add(3, param4);

                        BuildSetTimeCommand(devId, ref commands, ref cmdCount);
                        // tempUp is passed, but only temperature reads write to it, so this batch
                        // leaves it unchanged.
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        if (ObcuDeviceConfiguration.AssemblyConfig() != String.Empty)
                        {
                            BuildSetAssemblyConfigCommand(devId, ref commands, ref cmdCount);
                        }
                        else
                        {
                            BuildSetDeviceAssemblyConfigCommand(devId, ref commands, ref cmdCount);
                        }
                        AddDelayCommand(100, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        BuildSetDeviceConfigCommand(devId, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        BuildAcquisitionSetupCommand(devId, sampleCaptionUD, cmdparam, ref commands, ref cmdCount);
                        AddDelayCommand(100, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        BuildAcquisitionStartCommand(devId, ref commands, ref cmdCount);
                        AddDelayCommand(sampleDelayUD, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        BuildGetAcquisitionStatusCommand(devId, false, ref commands, ref cmdCount);
                        AddDelayCommand(100, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        CmdProcParameterList raw1CmdParam = new CmdProcParameterList();
                        CmdProcParameterItem readFloatParam = new CmdProcParameterItem("", TypeCode.Boolean, true);
                        raw1CmdParam.Add(1, readFloatParam);

                        CmdProcParameterItem writeFloatParam = new CmdProcParameterItem("", TypeCode.Boolean, true);
                        raw1CmdParam.Add(2, writeFloatParam);

                        BuildGetRawDataCommand(devId, sampleCaptionUD, raw1CmdParam, ref commands, ref cmdCount);

                        // Mode 1 marks this raw read as the UP capture that Hssu_calibration
                        // processes later.
                        commands[cmdCount - 1].calibrationMode = 1;

                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }
                }

                // DOWN position and acquire data
                if (comError == false)
                {
                    const string sampleCaptionUD = "command";
                    const ushort sampleDelayUD = 5000;

                    DisplayPopup("Place Device In DOWN Position\n\nPress OK when done and the next command will send.", "Calibration UP Collect", MessageBoxIcon.Warning);

                    CmdProcCommand cmd = new CmdProcCommand(devId, HUMS_Command_Code.HUMSCMD_GET_TEMP_DATA, null);
                    AddCommandChannel(devId, ref cmd);
                    cmd.responseProcessor = new TemperatureResult();
                    cmd.responseProcessor.Progress = this.CommandProgress;
                    cmd.retryCount = 3;
                    commands.Add(cmdCount++, cmd);

                    comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempDown, ref sensorMfgInfo);
                    if (comError == false)
                    {
                        // Example: 24.0 UP and 29.5 DOWN differ by 5.5 and fail; 24.0 and 29.0
                        // differ by exactly 5 and pass.
                        if (Math.Abs(tempUp - tempDown) > okTempDiff)
                        {
                            comError = true;
                            DisplayPopup("Temperature difference between UP and DOWN position is greater than 5 degrees.\n\nPlease try again with stable temperature.", "Temperature Difference Error", MessageBoxIcon.Error);
                        }
                    }

                    if (comError == false)
                    {
                        cmdparam = new CmdProcParameterList();
                        CmdProcParameterItem param2 = new CmdProcParameterItem("Sample Rate", TypeCode.Single, 5859f);
                        cmdparam.Add(1, param2);

                        CmdProcParameterItem param3 = new CmdProcParameterItem("Sample Time", TypeCode.Single, 4f);
                        cmdparam.Add(2, param3);

                        CmdProcParameterItem param4 = new CmdProcParameterItem("RPM Percent", TypeCode.Single, 20f);
                        cmdparam.Add(3, param4);

                        // Set time
                        BuildSetTimeCommand(devId, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        if (ObcuDeviceConfiguration.AssemblyConfig() != String.Empty)
                        {
                            BuildSetAssemblyConfigCommand(devId, ref commands, ref cmdCount);
                        }
                        else
                        {
                            BuildSetDeviceAssemblyConfigCommand(devId, ref commands, ref cmdCount);
                        }
                        AddDelayCommand(100, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        BuildSetDeviceConfigCommand(devId, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    // setting up analog sensor
                    if (comError == false)
                    {
                        BuildAcquisitionSetupCommand(devId, sampleCaptionUD, cmdparam, ref commands, ref cmdCount);
                        AddDelayCommand(100, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    // start analog acquisition
                    if (comError == false)
                    {
                        BuildAcquisitionStartCommand(devId, ref commands, ref cmdCount);
                        AddDelayCommand(sampleDelayUD, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    // confirm acquisition
                    if (comError == false)
                    {
                        BuildGetAcquisitionStatusCommand(devId, false, ref commands, ref cmdCount);
                        AddDelayCommand(100, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    // get analog data
                    if (comError == false)
                    {
                        CmdProcParameterList raw2CmdParam = new CmdProcParameterList();
                        CmdProcParameterItem readFloatParam = new CmdProcParameterItem("", TypeCode.Boolean, true);
                        raw2CmdParam.Add(1, readFloatParam);
                        CmdProcParameterItem writeFloatParam = new CmdProcParameterItem("", TypeCode.Boolean, true);
                        raw2CmdParam.Add(2, writeFloatParam);

                        BuildGetRawDataCommand(devId, sampleCaptionUD, raw2CmdParam, ref commands, ref cmdCount);

                        // special command flags to be later recognized for Hssu calibration process
                        commands[cmdCount - 1].calibrationMode = 2;

                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }
                }

                // calculate calibration tuning factor
                if (comError == false)
                {
                    Hssu_calibration hssuCal = new Hssu_calibration();
                    hssuCal.Progress = this.CommandProgress;
                    // Third argument false: no orientation check in the pre-pot test.
                    hssuCal.ProcessFiles(tempUp, tempDown, false);
                    calcTune = hssuCal.GetTuningFactor();
                }

                // display results based on cal process success and tuning factor
                if (comError == false)
                {
                    // Both bounds are exclusive, so exactly 200 or 450 fails.
                    if ((calcTune > minTuningFactor) && (calcTune < maxTuningFactor))
                    {
                        finalMessage = string.Format("Pre-Pot Testing PASSED.\n\nCalculated Tuning Factor: {0:F2}", calcTune);
                        DisplayPopup(finalMessage, "Test Passed", MessageBoxIcon.Information);
                        ReportProgress(String.Format("{0} : Hi Speed Pre-Pot Test Process Succeeded on CAM ID: {1}.\n", System.DateTime.Now.ToString(), devId));
                    }
                    else
                    {
                        finalMessage = string.Format("Pre-Pot Testing FAILED.\n\nCalculated Tuning Factor: {0:F2}\nAcceptable Range: {1} to {2}", calcTune, minTuningFactor, maxTuningFactor);
                        DisplayPopup(finalMessage, "Test FAILED", MessageBoxIcon.Error);
                        comError = true;
                    }
                }

                if (comError == true)
                {
                    ReportProgress(String.Format("{0} : ERROR - Hi Speed Pre-Pot Test Process Failed on CAM ID: {1}.\n", System.DateTime.Now.ToString(), devId));
                    ReportAbort();
                }
            }
            catch (ThreadAbortException e)
            {
                Thread.ResetAbort();
                ReportUserAbort();
            }
            catch (Exception e)
            {
                ReportProgress(log.LogMessage(e, "Exception in High Speed Pre-Potting Test."));
                ReportAbort();
                DisplayPopup(log.LogMessage(e, "Exception in High Speed Pre-Potting Test."), "Test FAILED", MessageBoxIcon.Error);
            }

            //  Free the serial ports used
            foreach (string channel in serialChannels)
            {
                SerialPortCache.FreeSerialPort(channel);
            }

            ActiveThread = false;
            if (CmdState.commandCompleteSync != null)
            {
                CmdState.commandCompleteSync.Set();
            }

            // Sent after the thread is marked idle, as the final progress event of the run, on
            // every exit path.
            EndCommand("Pre-Pot Test Process Complete");
        }
        
        /// <summary>
        /// Calibrates a high-speed sensor like the pre-pot test, but with 2 s captures at 93750 Hz,
        /// a 1.5 degree temperature limit and an orientation check. The acceptance range is
        /// strictly between 268 and 344. When the operator accepts in AcceptTuningFactorDialog and
        /// chooses to set it, the device enters reprogram mode. The identity is rewritten with the
        /// new factor and the earlier manufacturing fields, and reprogramming ends. The raw files
        /// can also gain a serial number.
        /// </summary>
        private void CommandWorkerHiSpeedCalibration(object CmdContext)
        {
            const int minTuningFactor = 268;
            const int maxTuningFactor = 344;
            const double okTempDiff = 1.5;
            
            CommandThreadState CmdState = (CommandThreadState)CmdContext;
            List<string> serialChannels = new List<string>();
            ushort devId = (ushort)CmdState.devid;
            HUMS.ObcuDeviceDescription.DeviceMfgInfo sensorMfgInfo = new HUMS.ObcuDeviceDescription.DeviceMfgInfo();
            bool comError = false;
            string finalMessage = "";
            int responseTimeout = 5;

            double calcTune = 0;
            float tempUp = 0;
            float tempDown = 0;

            try
            {
                CmdProcCommandList commands = new CmdProcCommandList();
                int cmdCount = 1;

                // Ping and Get Device Identity Commands.
                CmdProcParameterList cmdparam = new CmdProcParameterList();
                CmdProcParameterItem param1 = new CmdProcParameterItem("Ping Count", TypeCode.Int32, 32);
                cmdparam.Add(1, param1);
                ReportProgress(String.Format("Sending Ping Command Dev: {0}", devId));
                BuildPingCommand(devId, "Ping", cmdparam, ref commands, ref cmdCount);
                comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);

                if (comError == false)
                {
                    ReportProgress(String.Format("Sending Get Device Identity Command Dev: {0}", devId));
                    BuildGetDeviceIdCommand(devId, ref commands, ref cmdCount);
                    comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);

                    if (sensorMfgInfo.TuningData != 1)
                    {
                        comError = true;
                        DisplayPopup("Tuning Factor not set to 1, please reset Device Identity and try Again.", "Tuning Factor != 1", MessageBoxIcon.Error);
                    }
                }

                // UP position and acquire data
                if (comError == false)
                {
                    const string sampleCaptionUD = "command";
                    const ushort sampleDelayUD = 3000;

                    DisplayPopup("Place Device In UP Position\n\nPress OK when done and the next command will send.", "Calibration UP Collect", MessageBoxIcon.Warning);
                    
                    CmdProcCommand cmd = new CmdProcCommand(devId, HUMS_Command_Code.HUMSCMD_GET_TEMP_DATA, null);
                    AddCommandChannel(devId, ref cmd);
                    cmd.responseProcessor = new TemperatureResult();
                    cmd.responseProcessor.Progress = this.CommandProgress;
                    cmd.retryCount = 3;
                    commands.Add(cmdCount++, cmd);
                    
                    comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    if (comError == false)
                    {
                        cmdparam = new CmdProcParameterList();
                        // 93750 Hz for 2 s is 187500 samples; 93750 is one of the high-speed rates
                        // ValidateSampleRates accepts.
                        CmdProcParameterItem param2 = new CmdProcParameterItem("Sample Rate", TypeCode.Single, 93750f);
                        cmdparam.Add(1, param2);

                        CmdProcParameterItem param3 = new CmdProcParameterItem("Sample Time", TypeCode.Single, 2f);
                        cmdparam.Add(2, param3);

                        CmdProcParameterItem param4 = new CmdProcParameterItem("RPM Percent", TypeCode.Single, 20f);
                        cmdparam.Add(3, param4);

                        BuildSetTimeCommand(devId, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        if (ObcuDeviceConfiguration.AssemblyConfig() != String.Empty)
                        {
                            BuildSetAssemblyConfigCommand(devId, ref commands, ref cmdCount);
                        }
                        else
                        {
                            BuildSetDeviceAssemblyConfigCommand(devId, ref commands, ref cmdCount);
                        }
                        AddDelayCommand(100, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        BuildSetDeviceConfigCommand(devId, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        BuildAcquisitionSetupCommand(devId, sampleCaptionUD, cmdparam, ref commands, ref cmdCount);
                        AddDelayCommand(100, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        BuildAcquisitionStartCommand(devId, ref commands, ref cmdCount);
                        AddDelayCommand(sampleDelayUD, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        BuildGetAcquisitionStatusCommand(devId, false, ref commands, ref cmdCount);
                        AddDelayCommand(100, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        CmdProcParameterList raw1CmdParam = new CmdProcParameterList();
                        CmdProcParameterItem readFloatParam = new CmdProcParameterItem("", TypeCode.Boolean, true);
                        raw1CmdParam.Add(1, readFloatParam);

                        CmdProcParameterItem writeFloatParam = new CmdProcParameterItem("", TypeCode.Boolean, true);
                        raw1CmdParam.Add(2, writeFloatParam);

                        BuildGetRawDataCommand(devId, sampleCaptionUD, raw1CmdParam, ref commands, ref cmdCount);

                        commands[cmdCount - 1].calibrationMode = 1;

                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }
                }

                // DOWN position and acquire data
                if (comError == false)
                {
                    const string sampleCaptionUD = "command";
                    const ushort sampleDelayUD = 3000;

                    DisplayPopup("Place Device In DOWN Position\n\nPress OK when done and the next command will send.", "Calibration UP Collect", MessageBoxIcon.Warning);

                    CmdProcCommand cmd = new CmdProcCommand(devId, HUMS_Command_Code.HUMSCMD_GET_TEMP_DATA, null);
                    AddCommandChannel(devId, ref cmd);
                    cmd.responseProcessor = new TemperatureResult();
                    cmd.responseProcessor.Progress = this.CommandProgress;
                    cmd.retryCount = 3;
                    commands.Add(cmdCount++, cmd);

                    comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempDown, ref sensorMfgInfo);
                    if (comError == false)
                    {
                        if (Math.Abs(tempUp - tempDown) > okTempDiff)
                        {
                            comError = true;
                            DisplayPopup("Temperature difference between UP and DOWN positions is too high. Wait for device's temperature to stabilize.\n\nPlease try again.", "Temperature Difference Too High", MessageBoxIcon.Error);
                        }
                    }

                    if (comError == false)
                    {
                        cmdparam = new CmdProcParameterList();
                        CmdProcParameterItem param2 = new CmdProcParameterItem("Sample Rate", TypeCode.Single, 93750f);
                        cmdparam.Add(1, param2);

                        CmdProcParameterItem param3 = new CmdProcParameterItem("Sample Time", TypeCode.Single, 2f);
                        cmdparam.Add(2, param3);

                        CmdProcParameterItem param4 = new CmdProcParameterItem("RPM Percent", TypeCode.Single, 20f);
                        cmdparam.Add(3, param4);

                        // Set time
                        BuildSetTimeCommand(devId, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        if (ObcuDeviceConfiguration.AssemblyConfig() != String.Empty)
                        {
                            BuildSetAssemblyConfigCommand(devId, ref commands, ref cmdCount);
                        }
                        else
                        {
                            BuildSetDeviceAssemblyConfigCommand(devId, ref commands, ref cmdCount);
                        }
                        AddDelayCommand(100, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    if (comError == false)
                    {
                        BuildSetDeviceConfigCommand(devId, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    // setting up analog sensor
                    if (comError == false)
                    {
                        BuildAcquisitionSetupCommand(devId, sampleCaptionUD, cmdparam, ref commands, ref cmdCount);
                        AddDelayCommand(100, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    // start analog acquisition
                    if (comError == false)
                    {
                        BuildAcquisitionStartCommand(devId, ref commands, ref cmdCount);
                        AddDelayCommand(sampleDelayUD, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    // confirm acquisition
                    if (comError == false)
                    {
                        BuildGetAcquisitionStatusCommand(devId, false, ref commands, ref cmdCount);
                        AddDelayCommand(100, ref commands, ref cmdCount);
                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }

                    // get analog data
                    if (comError == false)
                    {
                        CmdProcParameterList raw2CmdParam = new CmdProcParameterList();
                        CmdProcParameterItem readFloatParam = new CmdProcParameterItem("", TypeCode.Boolean, true);
                        raw2CmdParam.Add(1, readFloatParam);
                        CmdProcParameterItem writeFloatParam = new CmdProcParameterItem("", TypeCode.Boolean, true);
                        raw2CmdParam.Add(2, writeFloatParam);

                        BuildGetRawDataCommand(devId, sampleCaptionUD, raw2CmdParam, ref commands, ref cmdCount);

                        // special command flags to be later recognized for Hssu calibration process
                        commands[cmdCount - 1].calibrationMode = 2;

                        comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                    }
                }

                // calculate calibration tuning factor
                if (comError == false)
                {
                    Hssu_calibration hssuCal = new Hssu_calibration();
                    hssuCal.Progress = this.CommandProgress;
                    hssuCal.ProcessFiles(tempUp, tempDown, true);
                    calcTune = hssuCal.GetTuningFactor();

                    // An upside-down capture fails the run before the tuning factor is judged.
                    if (hssuCal.GetHssuCalibrationErrorCode() == HSSUCalErrorCode.IncorrectOrientation)
                    {
                        comError = true;
                        finalMessage = string.Format("Incorrect Orientation. Calibration was performed Upside Down.\n\n" + 
                                                                    " Please Try Again with Correct Orientation");
                        DisplayPopup(finalMessage, "Incorrect Orientation", MessageBoxIcon.Error);
                    }
                }

                // display results based on cal process success and tuning factor
                if (comError == false)
                {
                    if ((calcTune > minTuningFactor) && (calcTune < maxTuningFactor))
                    {
                        // Shown modally on the worker thread. Closing it without OK, or with
                        // SetTuningFactor off, writes nothing, and the run still ends as
                        // successful.
                        AcceptTuningFactorDialog acceptGui = new AcceptTuningFactorDialog(calcTune);

                        if (acceptGui.ShowDialog() == DialogResult.OK)
                        {
                            if (acceptGui.SetTuningFactor == true)
                            {
                                bool keepProgramming = false;

                                // begin re-program process
                                if (comError == false)
                                {
                                    CmdProcCommand reprogramCmd = new CmdProcCommand(devId, HUMS_Command_Code.HUMSCMD_FORCE_REPROGRAM, null);
                                    AddCommandChannel(devId, ref reprogramCmd);
                                    commands.Add(cmdCount++, reprogramCmd);
                                    AddDelayCommand(100, ref commands, ref cmdCount);
                                    comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                                }

                                // ping again until we get a response
                                if (comError == false)
                                {
                                    keepProgramming = true;
                                    CmdProcParameterList pingParams = new CmdProcParameterList();
                                    CmdProcParameterItem pingCount = new CmdProcParameterItem("Ping Count", TypeCode.Int32, 32);
                                    pingParams.Add(1, pingCount);
                                    BuildPingCommand(devId, "Ping", pingParams, ref commands, ref cmdCount);
                                    CmdProcCommand pingCmd = commands[cmdCount - 1];
                                    responseTimeout = 10;
                                    pingCmd.retryCount = 6;
                                    pingCmd.status = Command.ResponseStatus.Busy;
                                    comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                                }

                                // Set Device ID with the calculated tuning factor
                                if (comError == false)
                                {
                                    byte[] param = null;
                                    int paramoffset = 0;
                                    const uint fr = 1;
                                    uint reserved = 0;

                                    // Everything except the tuning bits is copied from the
                                    // identity read at the start, so only the tuning factor
                                    // changes.
                                    HWDefinition hwDef = HWConfiguration.HWDefinitionForTarget((int)sensorMfgInfo.HwTarget);
                                    param = new byte[hwDef.fixedSize];

                                    byte[] tuneBytes = BitConverter.GetBytes((float)calcTune);
                                    uint tuneBits = BitConverter.ToUInt32(tuneBytes, 0);

                                    param[paramoffset++] = (byte)((fr) & 0xFF);
                                    Command.AddParameter(ref param, ref paramoffset, sensorMfgInfo.HwTarget);
                                    Command.AddParameter(ref param, ref paramoffset, sensorMfgInfo.HwTargetVersionNumber);
                                    Command.AddParameter(ref param, ref paramoffset, reserved);
                                    Command.AddParameter(ref param, ref paramoffset, sensorMfgInfo.ManufactureDate);
                                    Command.AddParameter(ref param, ref paramoffset, tuneBits);
                                    Command.AddParameter(ref param, ref paramoffset, sensorMfgInfo.Terminated);
                                    Command.AddParameter(ref param, ref paramoffset, sensorMfgInfo.SlewRateSlow);

                                    for (int rem = paramoffset; rem < hwDef.fixedSize; rem++)
                                    {
                                        param[rem] = 0xFF;
                                    }

                                    CmdProcCommand idCmd = new CmdProcCommand(devId, HUMS_Command_Code.HUMSCMD_SET_DEVICEID, param);
                                    AddCommandChannel(devId, ref idCmd);
                                    commands.Add(cmdCount++, idCmd);
                                    AddDelayCommand(100, ref commands, ref cmdCount);
                                    comError = SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                                }

                                // Re-program end command
                                if (keepProgramming == true)
                                {
                                    CmdProcCommand endCmd = new CmdProcCommand(devId, HUMS_Command_Code.HUMSCMD_REPROGRAM_END, null);
                                    AddCommandChannel(devId, ref endCmd);
                                    commands.Add(cmdCount++, endCmd);
                                    SendHiSpeedCalCommand(responseTimeout, ref commands, ref CmdContext, ref serialChannels, ref cmdCount, ref tempUp, ref sensorMfgInfo);
                                }

                                // add manufacturing serial number
                                if (acceptGui.AddSerialNumber == true && acceptGui.SerialNumber.Length > 0)
                                {
                                    // rename raw files
                                    string fileUp = RawDataResult.GetCreatedHSSUpFileName();
                                    // Drops the last four characters, then appends '_', the serial
                                    // number and '.xml'. Example: 'up.xml' with serial 'A1'
                                    // becomes 'up_A1.xml'. Renaming runs even if writing the
                                    // identity failed, and File.Move throwing is caught below as a
                                    // failed run.
                                    string newFileUp = fileUp.Substring(0, fileUp.Length - 4);
                                    newFileUp = newFileUp + "_" + acceptGui.SerialNumber + ".xml";
                                    System.IO.File.Move(fileUp, newFileUp);

                                    string fileDown = RawDataResult.GetCreatedHSSDownFileName();
                                    string newFileDown = fileDown.Substring(0, fileDown.Length - 4);
                                    newFileDown = newFileDown + "_" + acceptGui.SerialNumber + ".xml";
                                    System.IO.File.Move(fileDown, newFileDown);
                                }

                                if (comError == false)
                                {
                                    DisplayPopup("Tuning Factor Set Successfully.\n\nPlease power cycle the device to complete the process.", "Tuning Factor Set", MessageBoxIcon.Asterisk);
                                }
                            }
                        }
                    }
                    else
                    {
                        finalMessage = string.Format("High Speed Calibration Process FAILED.\n\nCalculated Tuning Factor: {0:F2}\nAcceptable Range: {1} to {2}", calcTune, minTuningFactor, maxTuningFactor);
                        DisplayPopup(finalMessage, "Test FAILED", MessageBoxIcon.Error);
                        comError = true;
                    }
                }

                if (comError == true)
                {
                    ReportProgress(String.Format("{0} : ERROR - Hi Speed Calibration Process Failed on CAM ID: {1}.\n", System.DateTime.Now.ToString(), devId));
                    ReportAbort();
                }
            }
            catch (ThreadAbortException e)
            {
                Thread.ResetAbort();
                ReportUserAbort();
            }
            catch (Exception e)
            {
                ReportProgress(log.LogMessage(e, "Exception in High Speed Calibration Process."));
                ReportAbort();
                DisplayPopup(log.LogMessage(e, "Exception in High Speed Calibration Process."), "Test FAILED", MessageBoxIcon.Error);
            }

            //  Free the serial ports used
            foreach (string channel in serialChannels)
            {
                SerialPortCache.FreeSerialPort(channel);
            }

            ActiveThread = false;
            if (CmdState.commandCompleteSync != null)
            {
                CmdState.commandCompleteSync.Set();
            }

            EndCommand("High Speed Calibration Process Complete");
        }

        // COMMAND WORKER COMPLETION MESSAGES
        private void ReportAbort()
        {
            // Reports a run ended by a failure as CommandTerminated; the message is also logged.
            if (CommandProgress != null)
            {
                CommandProgressEventArgs args = new CommandProgressEventArgs();
                args.progressResult = CommandProgressType.CommandTerminated;
                args.Message = log.LogMessage(null, "Command processing aborted due to failure.");
                CommandProgress.ReportProgress(this, args);
            }
        }

        private void EndCommand(string msg)
        {
            // Uses the same CommandTerminated type as ReportAbort, so listeners can tell a normal
            // end from a failure only by the message.
            if (CommandProgress != null)
            {
                CommandProgressEventArgs args = new CommandProgressEventArgs();
                args.progressResult = CommandProgressType.CommandTerminated;
                args.Message = log.LogMessage(null, msg);
                CommandProgress.ReportProgress(this, args);
            }
        }

        private void ReportUserAbort()
        {
            // CommandAborted is sent only from the ThreadAbortException handlers, that is, after
            // AbortCommand.
            if (CommandProgress != null)
            {
                CommandProgressEventArgs args = new CommandProgressEventArgs();
                args.progressResult = CommandProgressType.CommandAborted;
                args.Message = log.LogMessage(null, "Command processing aborted by user.");
                CommandProgress.ReportProgress(this, args);
            }
        }

        private void ReportProgress(string msg)
        {
            // Passes the text on unchanged as CommandInProgress, without logging it.
            if (CommandProgress != null)
            {
                CommandProgressEventArgs args = new CommandProgressEventArgs();
                args.progressResult = CommandProgressType.CommandInProgress;
                args.Message = msg;
                CommandProgress.ReportProgress(this, args);
            }
        }

        private void ClearProgress()
        {
            // Tells the listener to clear its progress display; the continuous and probe workers
            // send it at the start of each round.
            if (CommandProgress != null)
            {
                CommandProgressEventArgs args = new CommandProgressEventArgs();
                args.progressResult = CommandProgressType.CommandProgressClear;
                args.Message = String.Empty;
                CommandProgress.ReportProgress(this, args);
            }
        }

        /// <summary>
        /// Turns one command's final status into a progress event. Successes become
        /// CommandComplete, or CommandInProgress in continuous mode, with a 'sent' message for
        /// broadcasts. Delays stay silent unless last, when an empty message carries the
        /// LastCommand flag. Failures name a timeout or CRC error; other failures append the
        /// device's 2-byte error code or the returned bytes as text.
        /// </summary>
        private void ReportCommandResult(CmdProcCommand cmd, bool lastCmd, bool ContinuousMode)
        {
            CommandProgressEventArgs args = new CommandProgressEventArgs();

            bool BroadcastCmd = (cmd.devId == Command.BroadcastAddress);
            args.LastCommand = lastCmd;

            if (cmd.status == Command.ResponseStatus.Success)
            {
                if (ContinuousMode == false)
                {
                    args.progressResult = CommandProgressType.CommandComplete;
                }
                else
                {
                    args.progressResult = CommandProgressType.CommandInProgress;
                }

                if (cmd.command == HUMS_Command_Code.HUMSCMD_DELAY)
                {
                    // Just skip it..
                    if (lastCmd == false)
                    {
                        return;
                    }
                    args.Message = String.Empty;
                }
                else
                {
                    if (BroadcastCmd)
                    {
                        args.Message = log.LogMessage(null, "{0} Command Sent.", Command.GetFriendlyName(cmd.command));
                    }
                    else
                    {
                        args.Message = log.LogMessage(null, "{0} Command Succeeded for device on CAM ID {1}.", Command.GetFriendlyName(cmd.command), cmd.devId);
                    }
                }
            }
            else
            {
                if (ContinuousMode == false)
                {
                    args.progressResult = CommandProgressType.CommandFailed;
                }
                else
                {
                    args.progressResult = CommandProgressType.CommandFailed;
                }

                if (cmd.status == Command.ResponseStatus.Timeout)
                {
                    args.Message = log.LogMessage(null, "{0} Command Timed Out for device on CAM ID {1}.", Command.GetFriendlyName(cmd.command), cmd.devId);
                }
                else if (cmd.status == Command.ResponseStatus.BadCRC)
                {
                    args.Message = log.LogMessage(null, "{0} Command Failed CRC Check for device on CAM ID {1}.", Command.GetFriendlyName(cmd.command), cmd.devId);
                }
                else
                {
                    args.Message = log.LogMessage(null, "{0} Command Failed for device on CAM ID {1}.", Command.GetFriendlyName(cmd.command), cmd.devId);

                    if ((cmd.response != null) && (cmd.response.Length > 0))
                    {
                        if (cmd.response.Length == 2)
                        {
                            // BitConverter uses the machine's byte order, little-endian on usual
                            // Windows hosts, so the bytes 0x05 0x00 give 5.
                            ushort errCode = BitConverter.ToUInt16(cmd.response, 0);
                            args.Message = args.Message + log.LogMessage(null, "Error Code {0}.", errCode);
                        }
                        else
                        {
                            string bytesStr = HUMS.Common.StringUtilities.ByteMsgAsString(cmd.response.Length, cmd.response);
                            args.Message = args.Message + log.LogMessage(null, "Bytes returned were {0}.", bytesStr);
                        }
                    }
                }
            }

            if (CommandProgress != null)
            {
                CommandProgress.ReportProgress(this, args);
            }
        }

        /// <summary>
        /// Serial receive handler, attached once per cached port and run on the serial link's
        /// thread. It finds the running worker's state through the port's Tag, appends the bytes to
        /// threadReceiveBuffer and asks Command.ExtractResponse for a complete frame. Any result
        /// other than Incomplete becomes the command status, stops the port timer and wakes the
        /// worker. Timeouts and other errors empty the buffer, drop the response and wake the
        /// worker too.
        /// </summary>
        private void ReceiveComplete(object sender, ReceiveCompleteEventArgs e)
        {
            CmdProcCommand cmd = null;
            CommandThreadState state = null;
            Command.ResponseStatus readResult;
            SerialCommLink serialPort = null;

            if (sender is SerialCommLink)
            {
                serialPort = (SerialCommLink)sender;
                if (serialPort.Tag is CommandThreadState)
                {
                    state = (CommandThreadState)serialPort.Tag;
                }
            }

            if (state != null)
            {
                cmd = state.currentCommand;

                if (e.receiveResult == ReceiveResponseType.Ok)
                {
                    // Overrun when the new bytes would reach the buffer's end. The buffer is
                    // emptied and the worker woken, but cmd.status is left as it was, so the
                    // sender sees a status other than Success and may retry.
                    if (state.threadReceiveCount + e.receiveCount >= state.threadReceiveBuffer.Length)
                    {
                        readResult = Command.ResponseStatus.Fail;
                        state.threadReceiveCount = 0;
                        log.LogMessage(null, "Error in Command Response. Buffer over-run.");
                        state.commandResponseSync.Set();
                    }
                    else
                    {
                        System.Array.Copy(e.receiveMessage, 0, state.threadReceiveBuffer, state.threadReceiveCount, e.receiveCount);
                        state.threadReceiveCount += e.receiveCount;

                        // ExtractResponse receives the buffer and count by reference and may
                        // change both; while it returns Incomplete, the bytes stay buffered for
                        // the next event.
                        readResult = Command.ExtractResponse(defaultSourceAddress, ref state.threadReceiveBuffer, ref state.threadReceiveCount, ref cmd.response);
                        if (readResult != Command.ResponseStatus.Incomplete)
                        {
                            cmd.status = readResult;
                            serialPort.ClearTimer();
                            state.commandResponseSync.Set();
                        }
                    }
                }
                else if (e.receiveResult == ReceiveResponseType.RequestTimedOut)
                {
                    // Timeout: no response, status Timeout, and the buffer is emptied so stale
                    // bytes cannot merge with the next reply.
                    cmd.response = null;
                    cmd.status = Command.ResponseStatus.Timeout;
                    state.threadReceiveCount = 0;
                    state.commandResponseSync.Set();
                }
                else
                {
                    cmd.response = null;
                    cmd.status = Command.ResponseStatus.Fail;
                    state.threadReceiveCount = 0;
                    log.LogMessage(null, "Error in Command Response. {0}.", e.errorMessage);
                    state.commandResponseSync.Set();
                }
            }
        }
    }
}
