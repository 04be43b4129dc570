/*
 * Builds the menus of commands that a device utility shows, and turns a chosen menu entry back
 * into a call on one of two command processors. Each Get...Commands method creates an empty
 * CommandDisplayList and passes it by reference to a series of builder methods. Each builder
 * appends one CommandDisplayItem carrying a MetaCommandCode, a name, a description and a parameter
 * list keyed from 1. When an entry is run, SendCommand copies the parameter data in key order and
 * pushes the COM port last given to SetComPort into the processor it picks. It then dispatches by
 * command code: OBCU-level codes go to the OBCU processor, multi-step procedures go to dedicated
 * CommandProcessor methods, and all other codes go to the generic CommandProcessor.SendCommand.
 * The identity and device helpers read the shared ObcuIdentityConfiguration and
 * ObcuDeviceConfiguration.
 */
using System;
using System.Collections.Generic;
using HUMS.Configuration;

namespace HUMS.ObcuDisplayModel
{
    /// <summary>
    /// Every Get...Commands call and every builder creates new list, item and parameter objects.
    /// Editing the parameter data of one returned list therefore does not affect another list or a
    /// later call. The only state kept between calls is the selected COM port and the two
    /// processors created in the constructor.
    /// </summary>
    public class CommandDefinition
    {
        /// <summary>
        /// Receives the device-level traffic: pings, bus pings, probes, sensor programming, the
        /// calibration and test procedures, and every code not singled out in SendCommand. It is
        /// also the only processor that AbortCommand talks to.
        /// </summary>
        HUMS.ObcuCommand.CommandProcessor CmdProcessor;
        /// <summary>
        /// Receives only five codes from SendCommand: OBCU identity, serial number and the three
        /// script-run variants. It is constructed with the progress reporter alone, without the
        /// device-selection handler that CmdProcessor gets.
        /// </summary>
        HUMS.ObcuCommand.ObcuCommandProcessor ObcuCmdProcessor;
        /// <summary>
        /// Starts as an empty string and is copied into a processor on every SendCommand call.
        /// SetComPort must therefore run before the first command, or the chosen processor is
        /// handed an empty port name.
        /// </summary>
        private String selectedComPort = string.Empty;

        /// <summary>
        /// Both processors receive the same progress reporter, so progress from either dispatch
        /// path reaches one sink. The autoSetIDHandler is given to CmdProcessor only.
        /// </summary>
        public CommandDefinition(HUMS.ObcuCommand.CommandProgressReporter Progress, HUMS.ObcuCommand.SelectedDeviceHandler autoSetIDHandler)
        {
            this.CmdProcessor = new HUMS.ObcuCommand.CommandProcessor(Progress, autoSetIDHandler);
            this.ObcuCmdProcessor = new HUMS.ObcuCommand.ObcuCommandProcessor(Progress);
        }
        /// <summary>
        /// Only records the port; nothing is opened or passed on here. The new value reaches a
        /// processor at the next SendCommand, which calls that processor's SetComPort just before
        /// dispatching.
        /// </summary>
        public void SetComPort(String port)
        {
            selectedComPort = port;
        }
        /// <summary>GetProductionCommands():
        /// Commands for use at the Factory
        /// </summary>
        /// <returns></returns>
        public CommandDisplayList GetProductionCommands()
        {
            // Build a list of commands.
            CommandDisplayList commands = new CommandDisplayList();
            // Items are added in this call order. The factory list therefore starts with ping, CAM
            // ID and identity commands, followed by the OBCU probe, automatic sensor programming,
            // the high-speed test and calibration, and analog calibration, and it ends with the
            // confirmed CAM ID reset.
            this.PingCommand(ref commands);
            this.SetAddressCommand(ref commands);
            this.GetDeviceIdCommand(ref commands);

            this.ObcuProbeCommand(ref commands);
            this.ProgramSensorFullAuto(ref commands);

            this.HiSpeedPrePottedTest(ref commands);
            this.HiSpeedCalibration(ref commands);

            this.AnalogCalibration(ref commands);

            this.ResetCamIdToZeroCommand(ref commands);

            return commands;
        }
        /// <summary>GetAllCommands():
        /// Get a list of all accessable commands
        /// </summary>
        /// <returns></returns>
        public CommandDisplayList GetAllCommands()
        {
            // Build a list of commands.
            CommandDisplayList commands = new CommandDisplayList();
            // Covers the general device commands: addressing, time, acquisitions and their data
            // reads, analysis, configuration, indicator, events, BIT, tach trigger, CAM ID reset
            // and temperature. The OBCU script and identity commands, the bootloader commands and
            // the analog calibration procedure are not built into this list.
            this.PingCommand(ref commands);
            this.SetAddressCommand(ref commands);
            this.SetTimeCommand(ref commands);
            this.HighSpeedAcquisitionCommand(ref commands);
            this.TriaxAcquisitionCommand(ref commands);
            this.GetAcquisitionStatusCommand(ref commands);
            this.GetRawDataCommand(ref commands);
            this.GetTachDataCommand(ref commands);
            this.AnalysisCommand(ref commands);
            this.GetAnalysisStatusCommand(ref commands);
            this.GetAnalysisDataCommand(ref commands);
            this.SetConfigurationCommand(ref commands);
            this.SetIndicatorCommand(ref commands);
            this.GetEventsCommand(ref commands);
            this.PerformBitCommand(ref commands);
            this.SetupTachTriggerCommand(ref commands);
            this.ResetCamIdToZeroCommand(ref commands);
            this.GetTempDataCommand(ref commands);
            return commands;
        }
        /// <summary>GetAcquisitionCommands():
        /// Get commands for Acquisition on the RUn Tests page in OBCU_Utility.
        /// </summary>
        /// <returns></returns>
        public CommandDisplayList GetAcquisitionCommands()
        {
            // Build a list of commands.
            CommandDisplayList commands = new CommandDisplayList();
            // Each acquisition entry is followed by the entries that read its output. The full
            // acquisition comes first, then the temperature, raw and tach reads, and finally the
            // flag-based acquisition with its own flag-based tach read.
            this.PingCommand(ref commands);
            this.FullAcquisitionCommand(ref commands);
            this.GetTempDataCommand(ref commands);
            this.GetRawDataCommand(ref commands);
            this.GetTachDataCommand(ref commands);
            this.DualTachAcquisitionCommand(ref commands);
            this.DualTachGetTachDataCommand(ref commands);
            return commands;
        }
        /// <summary>GetBootReprogramCommands():
        /// Get commands for Bootloader and Reprogram commmands.
        /// </summary>
        /// <returns></returns>
        public CommandDisplayList GetBootReprogramCommands()
        {
            // Build a list of commands.
            CommandDisplayList commands = new CommandDisplayList();
            // The probe, addressing and identity commands come first. They are followed by the
            // three steps of a reprogram session in order: start the session, program the image,
            // end the session.
            this.ObcuProbeCommand(ref commands);
            this.PingCommand(ref commands);
            this.SetAddressCommand(ref commands);
            this.AddressZeroCommand(ref commands);
            this.SetDeviceIdCommand(ref commands);
            this.GetDeviceIdCommand(ref commands);
            this.ForceBootReprogramCommand(ref commands);
            this.ProgramDeviceCommand(ref commands);
            this.EndBootReprogramCommand(ref commands);
            return commands;
        }
        /// <summary>GetObcuCommands():
        /// Get commands for OBCU commmands.
        /// </summary>
        /// <returns></returns>
        public CommandDisplayList GetObcuCommands()
        {
            // Build a list of commands.
            CommandDisplayList commands = new CommandDisplayList();
            // Of these eight entries, five carry the codes that SendCommand routes to
            // ObcuCmdProcessor: identity, serial number and the three script runs. The sensor-ID
            // probe, any-device addressing and CAM ID reset go through CmdProcessor.
            this.SetOBCUIdentCommand(ref commands);
            this.SetSerialNumberCommand(ref commands);
            this.ForceRunOBCUScriptsCommand(ref commands);
            this.ForceRunOBCUScriptsContCommand(ref commands);
            this.ForceRunOBCUScriptsTimedCommand(ref commands);
            this.SensorIdProbeCommand(ref commands);
            this.AddressAnyDeviceCommand(ref commands);
            this.ResetCamIdToZeroCommand(ref commands);
            return commands;
        }
        /// <summary>GetDeviceProgrammingCommands():
        /// Get commands for programming sensor commmands.
        /// </summary>
        /// <returns></returns>
        public CommandDisplayList GetDeviceProgrammingCommands()
        {
            // Build a list of commands.
            CommandDisplayList commands = new CommandDisplayList();
            // The two sensor-programming entries come first, followed by the probing and
            // addressing helpers. PingBusCommand is added only in this list.
            this.ProgrammingWithIdCommand(ref commands);
            this.ProgrammingKnownIdCommand(ref commands);
            this.ObcuProbeCommand(ref commands);
            this.PingCommand(ref commands);
            this.PingBusCommand(ref commands);
            this.SetAddressCommand(ref commands);
            this.AddressZeroCommand(ref commands);
            this.GetDeviceIdCommand(ref commands);
            return commands;
        }
        /// <summary>
        /// Gathers the analog calibration tools. These are the multi-step calibration, manual set
        /// and read of per-channel scale and offset, a read for older firmware, a reset, the
        /// initialisation entry, and the analysis-result and indicator commands.
        /// </summary>
        public CommandDisplayList GetAnalogCalCommands()
        {
            // Build a list of commands.
            CommandDisplayList commands = new CommandDisplayList();
            this.AnalogCalibration(ref commands);
            this.SetCalDataCommand(ref commands);
            this.GetCalDataCommand(ref commands);
            this.GetOldCalDataCommand(ref commands);
            this.ResetAnalogCalibration(ref commands);
            this.AnalogInit(ref commands);
            this.GetAnalysisDataCommand(ref commands);
            this.SetIndicatorCommand(ref commands);
            return commands;
        }
        /// <summary>
        /// SetDestructiveModeCommand is added only in this list, next to ping, OBCU probe and the
        /// debug data read.
        /// </summary>
        public CommandDisplayList GetDestructiveCommands()
        {
            CommandDisplayList commands = new CommandDisplayList();
            this.PingCommand(ref commands);
            this.ObcuProbeCommand(ref commands);
            this.GetDebugDataCommand(ref commands);
            this.SetDestructiveModeCommand(ref commands);
            return commands;
        }
        /// <summary>
        /// Has a single Int32 parameter at key 1 with a default of 32. Ping has no special case in
        /// SendCommand, so the value reaches the generic CmdProcessor.SendCommand as paramList[1],
        /// together with the selected device ID.
        /// </summary>
        public void PingCommand(ref CommandDisplayList cl)
        {
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.Ping;
            newCommand.commandName = "Ping Device";
            newCommand.commandDescription = "Send a test command to the specified device.";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Ping Data Count",
                "The number of bytes to send.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Int32, 32));
            cl.Add(newCommand);
        }
        /// <summary>
        /// The bus number sits at key 1 with a default of 1. SendCommand hands the whole paramList
        /// to CmdProcessor.RunBusPingTest and does not pass the selected device ID for this code.
        /// </summary>
        public void PingBusCommand(ref CommandDisplayList cl)
        {
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.PingBus;
            newCommand.commandName = "Ping Entire Bus";
            newCommand.commandDescription = "Ping all sensors on a given bus.";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Bus to Test (1-3)",
                "Which bus to ping all sensors on.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Int32, 1));
            cl.Add(newCommand);
        }

        /// <summary>
        /// Gets an empty but non-null parameter list, so SendCommand's copy loop runs zero times.
        /// SendCommand routes this code to HiSpeedPrePotTestProcess, which receives only the device
        /// ID.
        /// </summary>
        public void HiSpeedPrePottedTest(ref CommandDisplayList cl)
        {
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.HiSpeedPrePottedTest;
            newCommand.commandName = "Test Non-Potted High Speed Sensor";
            newCommand.commandDescription = "Ensure device can take valid samples";

            newCommand.parameterList = new CommandDisplayParameterList();
            cl.Add(newCommand);
        }

        /// <summary>
        /// Has the same shape as the pre-potted test, with no parameters. SendCommand gives
        /// HiSpeedCalibrationProcess only the device ID.
        /// </summary>
        public void HiSpeedCalibration(ref CommandDisplayList cl)
        {
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.HiSpeedCalibration;
            newCommand.commandName = "Calibrate High Speed Sensor";
            newCommand.commandDescription = "Calibrate a High Speed Sensor's Tuning Factor";

            newCommand.parameterList = new CommandDisplayParameterList();
            cl.Add(newCommand);
        }
        /// <summary>NOT Used
        /// 
        /// </summary>
        /// <param name="cl"></param>
        public void ChangeSpeedCommand(ref CommandDisplayList cl)
        {
            // The speed code at key 1 defaults to 1, and its meanings are given only in the
            // description text. The code has no special case in SendCommand, so it takes the
            // generic path.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ChangeSpeed;
            newCommand.commandName = "Change Speed";
            newCommand.commandDescription = "Broadcast a speed change comand.";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Speed Code",
                "0 = 500K, 1 = 1M",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Int32, 1));
            cl.Add(newCommand);
        }
        public void SetSerialNumberCommand(ref CommandDisplayList cl)
        {
            // The serial number is typed as a String with a default of "0", not a number.
            // SendCommand routes SetSerialNumber to ObcuCmdProcessor.DoCommand, which receives the
            // paramList but no device ID.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetSerialNumber;
            newCommand.commandName = "Set OBCU Serial Number";
            newCommand.commandDescription = "Set the serial number of the OBCU device";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "OBCU Serial Number",
                "The serial number to set in the OBCU",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.String, "0"));
            cl.Add(newCommand);
        }

        public void SetAddressCommand(ref CommandDisplayList cl)
        {
            // The CAM ID parameter is typed Int16 and is given a null default. By contrast,
            // AddressAnyDeviceCommand gives its IDs an explicit (Int16)0.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetAddress;
            newCommand.commandName = "Set CAM ID";
            newCommand.commandDescription = "Set the CAM ID, communication address, of the selected device";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Device CAM ID",
                "The CAM ID (address) for selected device",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Int16, null));
            cl.Add(newCommand);
        }
        public void SetDeviceId(ref CommandDisplayList cl)
        {
            // Carries MetaCommandCode.SetAddress, the same code as SetAddressCommand, with an
            // identical one-parameter layout. SendCommand therefore sends both through the same
            // generic path; only the displayed labels differ.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetAddress;
            newCommand.commandName = "Change Device ID";
            newCommand.commandDescription = "Change the ID, communication address, of the selected device";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Device ID",
                "The ID (address) for selected device",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Int16, null));
            cl.Add(newCommand);
        }
        /// <summary>Sets the device destructive mode.
        /// 
        /// </summary>
        /// <param name="cl">The CL.</param>
        public void SetDestructiveModeCommand(ref CommandDisplayList cl)
        {
            // Has three parameters in fixed order: the pin at key 1, followed by two
            // clear-operation checkboxes. The code has no special case in SendCommand, so all
            // three values reach CmdProcessor.SendCommand by position alone.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetDestructiveMode;
            newCommand.commandName = "Execute Destructive Commands: UNRECOVERABLE!";
            newCommand.commandDescription = "Send the Enable Destructive Command message with passcode + selected destructive command(s)\r\n" +
                                            "NOTE: These commands will clear data. This is permanent. This data cannot be recovered!";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "DCM Pin",
                "The pin required to enable destructive commands",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Int16, null));
            // Both checkboxes default to true, so an entry run without edits carries both clear
            // flags set. SendCommand keeps these keys unchanged, so reordering them changes which
            // value sits at each position handed to the processor.
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
               "Clear Int Config Data",
               "Checked\t\t= Clear processor Internal Configuration Data.\r\n" +
               "Unchecked\t= No action taken.",
               false,
               CommandDisplayParameterFieldCode.CDP_CheckBox,
               TypeCode.Boolean, true));
            newCommand.parameterList.Add(3, new CommandDisplayParameterItem(
               "Clear SPI Flash Memory",
               "Checked\t\t= Clear External SPI Flash Memory ALL Partitions ERASED.\r\n" +
               "Unchecked\t= No action taken.",
               false,
               CommandDisplayParameterFieldCode.CDP_CheckBox,
               TypeCode.Boolean, true));
            cl.Add(newCommand);
        }
        public void SetInitialAddressCommand(ref CommandDisplayList cl)
        {
            // Has the same parameter shape as SetAddressCommand, a single Int16 CAM ID with a null
            // default, but is under the SetInitialAddress code. That code also takes the generic
            // path.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetInitialAddress;
            newCommand.commandName = "Set Initial Address";
            newCommand.commandDescription = "Set the bus communication address of an unasigned device";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Device CAM ID",
                "The CAM ID (address) to set in the target device",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Int16, null));
            cl.Add(newCommand);
        }
        public void AddressZeroCommand(ref CommandDisplayList cl)
        {
            // parameterList is set to null rather than to an empty list, so SendCommand leaves
            // paramList null for this code.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ForceZeroAddress;
            newCommand.commandName = "Set Device CAM ID to Zero";
            newCommand.commandDescription = "Set the bus communication CAM ID (address) of the connected device to the default address of 0.";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        public void SetTimeCommand(ref CommandDisplayList cl)
        {
            // No parameter carries a time value, so the time that is sent is not chosen anywhere
            // in this class; the processor receives a null paramList.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetTime;
            newCommand.commandName = "Set Time";
            newCommand.commandDescription = "Send a time update of the current time to the selected device";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        public void AddressAnyDeviceCommand(ref CommandDisplayList cl)
        {
            // Takes two Int16 IDs, the current one at key 1 and the new one at key 2, both
            // defaulting to (Int16)0. The generic SendCommand path receives them in that order
            // along with the selected device ID.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ForceAddress;
            newCommand.commandName = "Set Any Device CAM ID";
            newCommand.commandDescription = "Set the bus communication CAM ID (address) of any connected device, ignoring the Device Type from the drop down list.";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Current CAM ID",
                "The current CAM ID (address) of the device",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Int16, (Int16)0));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "New CAM ID",
                "The new CAM ID (address) to set in the device",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Int16, (Int16)0));
            cl.Add(newCommand);
        }
        public void HighSpeedAcquisitionCommand(ref CommandDisplayList cl)
        {
            // The sample rate at key 1 uses the high-speed sample-rate combo field code instead of
            // a text field. Neither it nor the acquisition time at key 2 has a default, while RPM
            // Percent at key 3 defaults to 0.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.DoSingleAcquisition;
            newCommand.commandName = "Perform High Speed Acquisition";
            newCommand.commandDescription = "Perform a complete data acquisition on the selected device";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Samples per Second",
                "The number of data points to collect in one second of acquisition time.",
                false,
                CommandDisplayParameterFieldCode.CDP_SampleRateCombo_HighSpeed,
                TypeCode.Single, null));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Acquisition Time in Seconds",
                "The number of seconds to collect data.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, null));
            newCommand.parameterList.Add(3, new CommandDisplayParameterItem(
                "RPM Percent",
                "(Tach From Vibe Only) Enter the percent RPM parameter to use for Tach From Vibe.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, 0));
            cl.Add(newCommand);
        }
        public void FullAcquisitionCommand(ref CommandDisplayList cl)
        {
            // Has the same three parameters, field codes and defaults as
            // HighSpeedAcquisitionCommand, but carries DoFullAcquisition. Both codes take the
            // generic path.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.DoFullAcquisition;
            newCommand.commandName = "Perform Full Acquisition And Analysis";
            newCommand.commandDescription = "Perform a complete data acquisition and analysis on the selected device";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Samples per Second",
                "The number of data points to collect in one second of acquisition time.",
                false,
                CommandDisplayParameterFieldCode.CDP_SampleRateCombo_HighSpeed,
                TypeCode.Single, null));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Acquisition Time in Seconds",
                "The number of seconds to collect data.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, null));
            newCommand.parameterList.Add(3, new CommandDisplayParameterItem(
                "RPM Percent",
                "(Tach From Vibe Only) Enter the percent RPM parameter to use for Tach From Vibe.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, 0));
            cl.Add(newCommand);
        }

        public void DualTachAcquisitionCommand(ref CommandDisplayList cl)
        {
            // Unlike the other acquisitions, this one gives the sample rate and duration defaults:
            // 5859 samples per second and 2 seconds. The regime flags sit at key 3 and default to
            // 0.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.DoDualTachAcquisition;
            newCommand.commandName = "Flag Based Acquisition And Analysis";
            newCommand.commandDescription = "Perform a complete data acquisition and analysis on the selected device. Use regime flags to select the correct config.";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Samples per Second",
                "The number of data points to collect in one second of acquisition time.",
                false,
                CommandDisplayParameterFieldCode.CDP_SampleRateCombo_HighSpeed,
                TypeCode.Single, 5859));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Acquisition Time in Seconds",
                "The number of seconds to collect data.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, 2));
            newCommand.parameterList.Add(3, new CommandDisplayParameterItem(
                "Regime Flags",
                "Enter the Regime Flags for the ACQCFG you'd like to run. ",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, 0));
            cl.Add(newCommand);
        }


        public void DualTachGetTachDataCommand(ref CommandDisplayList cl)
        {
            // The regime flags sit at key 2, after the float-output checkbox, whereas
            // DualTachAcquisitionCommand keeps them at key 3. A processor reading them by position
            // sees different keys for the two codes.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.GetDualTachData;
            newCommand.commandName = "Flag Based Tach Data";
            newCommand.commandDescription = "Get Tachometer Meta Data and Zero Crossing Data, based on the regime flag. ";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
               "Write Float Data",
               "Checked\t\t= Write data as formatted Floating Point data.\r\n" +
               "Unchecked\t= Write the data as base64 text encoded binary.",
               false,
               CommandDisplayParameterFieldCode.CDP_CheckBox,
               TypeCode.Boolean, false));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Regime Flags",
                "Enter the Regime Flags for the ACQCFG you'd like to run. ",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, 0));
            cl.Add(newCommand);
        }

        public void TriaxAcquisitionCommand(ref CommandDisplayList cl)
        {
            // Uses the triax sample-rate combo field code and has no RPM parameter. It therefore
            // has two keys where the high-speed acquisition has three.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.DoSingleAcquisitionTriax;
            newCommand.commandName = "Perform Triax Acquisition";
            newCommand.commandDescription = "Perform a complete data acquisition on the selected device";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Samples per Second",
                "The number of data points to collect in one second of acquisition time.",
                false,
                CommandDisplayParameterFieldCode.CDP_SampleRateCombo_Triax,
                TypeCode.Single, null));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Acquisition Time in Seconds",
                "The number of seconds to collect data.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, null));
            cl.Add(newCommand);
        }
        public void SetupTachTriggerCommand(ref CommandDisplayList cl)
        {
            // Has no parameters and goes through the generic path with a null paramList.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetupTachTrigger;
            newCommand.commandName = "Setup Tach Trigger";
            newCommand.commandDescription = "Setup the selected device to reply when a zero-crossing is found";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        public void GetAcquisitionStatusCommand(ref CommandDisplayList cl)
        {
            // Status queries such as this one and GetAnalysisStatusCommand carry only the device
            // ID, name and code into the generic path; their paramList is null.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.GetAcquisitionStatus;
            newCommand.commandName = "Acquisition Status";
            newCommand.commandDescription = "Query the selected device to determine the acquisition status";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        public void GetRawDataCommand(ref CommandDisplayList cl)
        {
            // Has two independent booleans, both defaulting to true. Key 1 selects how the data is
            // read and key 2 how it is written, as their descriptions state.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.GetRawData;
            newCommand.commandName = "Read Raw Data";
            newCommand.commandDescription = "Read the raw acquisition data from the selected device";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
               "Read Float Data",
               "Checked\t\t= Read the raw data as formatted Floating Point data.\r\n" +
               "Unchecked\t= Read the binary ADC Output.",
               false,
               CommandDisplayParameterFieldCode.CDP_CheckBox,
               TypeCode.Boolean, true));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Write Float Data",
                "Checked\t\t= Write data as formatted Floating Point data.\r\n" +
                "Unchecked\t= Write the data as base64 text encoded binary.",
                false,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, true));
            cl.Add(newCommand);
        }
        public void AnalysisCommand(ref CommandDisplayList cl)
        {
            // Has no inputs of its own. Its description says it works on the last acquisition
            // data, so an acquisition run is expected to come before it.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.DoSingleAnalysis;
            newCommand.commandName = "Perform Device Analysis";
            newCommand.commandDescription = "Perform a complete analysis on the selected device based on the last acquisition data.";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        public void GetAnalysisStatusCommand(ref CommandDisplayList cl)
        {
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.GetAnalysisStatus;
            newCommand.commandName = "Analysis Status";
            newCommand.commandDescription = "Query the selected device to determine the analysis status";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        public void GetAnalysisDataCommand(ref CommandDisplayList cl)
        {
            // The Continuous checkbox defaults to false. SendCommand has no loop of its own for
            // this code and simply passes the flag on as paramList[1]. AbortCommand is the stop
            // control this class exposes.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.GetAnalysisData;
            newCommand.commandName = "Analysis Results";
            newCommand.commandDescription = "Query the selected device to read the analysis results";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Continuous",
                "Run the command continuously until aborted?.",
                false,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, false));
            cl.Add(newCommand);
        }
        /// <summary>Sets the configuration command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void SetConfigurationCommand(ref CommandDisplayList cl)
        {
            // Has no parameters, so the configuration data sent is not selected in this class.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetConfiguration;
            newCommand.commandName = "Load Device Configuration";
            newCommand.commandDescription = "Send the device configuration data to the device.";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        /// <summary>Sets the mp configuration command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void SetMpConfigurationCommand(ref CommandDisplayList cl)
        {
            // Shares SetConfigurationCommand's description and null parameter list, but carries
            // SetMpConfiguration, which also takes the generic path.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetMpConfiguration;
            newCommand.commandName = "Load Device Multi-Part Configuration";
            newCommand.commandDescription = "Send the device configuration data to the device.";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        public void SetRawDataCommand(ref CommandDisplayList cl)
        {
            // The sample rate (Single, key 1) comes before the source file (String, key 2,
            // file-dialog field code). Both default to null.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetRawData;
            newCommand.commandName = "Write Raw Data";
            newCommand.commandDescription = "Write Floating Point raw data to the selected device for performing algorithm test.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Sample Rate",
                "The Sample Rate at which the Raw Data was collected (as samples per second).",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, null));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Source File Path",
                "Full path and file name for the source file containing the Raw Data.",
                false,
                CommandDisplayParameterFieldCode.CDP_FileDlg,
                TypeCode.String, null));
            cl.Add(newCommand);
        }

        public void GetTachDataCommand(ref CommandDisplayList cl)
        {
            // Has one checkbox defaulting to false. By contrast, GetRawDataCommand's write flag
            // defaults to true.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.GetTachometerData;
            newCommand.commandName = "Read Tach Data";
            newCommand.commandDescription = "Read the Tachometer sensor data and store it into a data file.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
               "Write Float Data",
               "Checked\t\t= Write data as formatted Floating Point data.\r\n" +
               "Unchecked\t= Write the data as base64 test encoded binary.",
               false,
               CommandDisplayParameterFieldCode.CDP_CheckBox,
               TypeCode.Boolean, false));
            cl.Add(newCommand);
        }
        public void SetTachDataCommand(ref CommandDisplayList cl)
        {
            // Takes only a source file path. Unlike SetRawDataCommand, it has no sample-rate
            // parameter.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetTachometerData;
            newCommand.commandName = "Write Tach Data";
            newCommand.commandDescription = "Write Floating Point zero-crossing data to the selected device for performing algorithm test.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Source File Path",
                "Full path and file name for the source file containing the Tach Data.",
                false,
                CommandDisplayParameterFieldCode.CDP_FileDlg,
                TypeCode.String, null));
            cl.Add(newCommand);
        }
        /// <summary>Gets the configuration command from the device.  NOT Used
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void GetConfigurationCommand(ref CommandDisplayList cl)
        {
            // Takes an Int16 selector at key 1 with no default; the description gives the meaning
            // of its two accepted values.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.GetConfiguration;
            newCommand.commandName = "Get Loaded Configuration Data";
            newCommand.commandDescription = "Get the configuration data loaded to a device.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Which Configuration",
                "Enter a 0 for the Assembly Configuration.\r\n" +
                "Enter a 1 for the Device Configuration.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Int16, null));
            cl.Add(newCommand);
        }
        /// <summary>Programs the device command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void ProgramDeviceCommand(ref CommandDisplayList cl)
        {
            // The image path is at key 1 and uses the file-dialog field code. It is sent through
            // the generic path with the selected device ID.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ReprogramDevice;
            newCommand.commandName = "Program Device";
            newCommand.commandDescription = "Write a new Firmware Image to the connected device.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Image File Path",
                "Full path and file name for the Firmware Image file containing the Program to load.",
                false,
                CommandDisplayParameterFieldCode.CDP_FileDlg,
                TypeCode.String, null));
            cl.Add(newCommand);
        }
        /// <summary>Ends the boot reprogram command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void EndBootReprogramCommand(ref CommandDisplayList cl)
        {
            // Has no parameters. In GetBootReprogramCommands it follows ProgramDeviceCommand and
            // closes the session opened by ForceBootReprogramCommand.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.EndBootReprogram;
            newCommand.commandName = "End Reprogram Session";
            newCommand.commandDescription = "End the reprogram session and allow the connected device to restart.";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        /// <summary>Force the Boot Command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void ForceBootReprogramCommand(ref CommandDisplayList cl)
        {
            // Has no parameters. In the boot list it is placed after the identity commands and
            // before ProgramDeviceCommand.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ForceBootReprogram;
            newCommand.commandName = "Start Reprogram Session";
            newCommand.commandDescription = "Start a reprogram session. force the connected device to restart in reprogram mode.";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        /// <summary>Sets the device identifier command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void SetDeviceIdCommand(ref CommandDisplayList cl)
        {
            // Has four parameters: the device type from the device-type combo, a tuning factor
            // defaulting to 0, and two checkboxes. The checkboxes default to null rather than
            // false.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetDeviceIdentity;
            newCommand.commandName = "Set Device Identity";
            newCommand.commandDescription = "Write the device identity information to the connected device.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Device Type",
                "The HUMS Device type to set identity for.",
                false,
                CommandDisplayParameterFieldCode.CDP_DeviceTypeCombo,
                TypeCode.String, null));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Tuning Factor",
                "The tuning factor for this specific HUMS Device.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, 0));
            newCommand.parameterList.Add(3, new CommandDisplayParameterItem(
                "Terminate Sensor?",
                "Terminate the sensor's RS485 chip.",
                false,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, null));
            newCommand.parameterList.Add(4, new CommandDisplayParameterItem(
                "Set Slew Rate Slow?",
                "Check for slew rate set to slow, leave unchecked for fast",
                false,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, null));
            cl.Add(newCommand);
        }
        /// <summary>Sets the indicator command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void SetIndicatorCommand(ref CommandDisplayList cl)
        {
            // Takes three UInt32 values at keys 1 to 3. The indicator defaults to 1u and the state
            // to 0u, and the accepted ranges appear only in the labels.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetIndicator;
            newCommand.commandName = "Set Indicator Output";
            newCommand.commandDescription = "Control the Indicator display on the analog sensor.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Indicator (1,2,3)",
                "The Indicator to change.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.UInt32, 1u
                ));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "State (0=off,1=on,2=blink)",
                "The newIndicator State.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.UInt32, 0u
                ));
            newCommand.parameterList.Add(3, new CommandDisplayParameterItem(
                "Intensity (1-10)",
                "The intensity of the LED.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.UInt32, 0
                ));
            cl.Add(newCommand);
        }
        public void AnalogCalibration(ref CommandDisplayList cl)
        {
            // Never assigns parameterList, so the item keeps whatever CommandDisplayItem starts
            // with. SendCommand routes this code to AnalogCalibrationProcess with only the device
            // ID, so no parameters are read for it.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.AnalogCalibration;

            newCommand.commandName = "Analog Calibration";
            newCommand.commandDescription = "Begin Multi-Step Calibration Process";
            cl.Add(newCommand);
        }
        public void SetCalDataCommand(ref CommandDisplayList cl)
        {
            // Channel, scale and offset are all Single, with defaults of 0, 1 and 0. These match
            // the values that ResetAnalogCalibration's description says it restores.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetCalibrationData;
            newCommand.commandName = "Set Analog Calibration Data";
            newCommand.commandDescription = "Set calibration for a certain channel";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Analog Channel",
                "Channel To Set",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, 0.0f
                ));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Scale",
                "Scale for Channel",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, 1.0f
                ));
            newCommand.parameterList.Add(3, new CommandDisplayParameterItem(
                "Offset",
                "Offset for Channel",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, 0.0f
                ));
            cl.Add(newCommand);
        }
        public void GetCalDataCommand(ref CommandDisplayList cl)
        {
            // Has no parameters and reads the current calibration data through the generic path.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.GetCalibrationData;
            newCommand.commandName = "Get Analog Calibration Data";
            newCommand.commandDescription = "Read the Analog Calibration Data.";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        public void GetOldCalDataCommand(ref CommandDisplayList cl)
        {
            // Has the same null-parameter shape as GetCalDataCommand, under its own code for older
            // firmware as the label states.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.GetOldCalibrationData;
            newCommand.commandName = "Get Analog Calibration Data (V1.1.15 and earlier)";
            newCommand.commandDescription = "Read the Analog Calibration Data for analog devices running version 1.1.15 or earlier.";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        public void ResetAnalogCalibration(ref CommandDisplayList cl)
        {
            // Has no parameters. The description says every channel is reset at once, so unlike
            // SetCalDataCommand there is no channel selector.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ResetAnalogCalibration;
            newCommand.commandName = "Reset Analog Calibration Data";
            newCommand.commandDescription = "Command will reset scale to 1 and offset to 0 for all channels.";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        public void AnalogInit(ref CommandDisplayList cl)
        {
            // Like AnalogCalibration, it leaves parameterList unset. It has no special case in
            // SendCommand, so it takes the generic path with whatever paramList that yields.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.AnalogInit;

            newCommand.commandName = "Analog Init";
            newCommand.commandDescription = "Send Set Time and Set Configuration to Analog to Initialize it.";
            cl.Add(newCommand);
        }
        /// <summary>Gets the device identifier command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void GetDeviceIdCommand(ref CommandDisplayList cl)
        {
            // Has no parameters; the identity is read from the device whose ID SendCommand
            // receives as devId.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.GetDeviceIdentity;
            newCommand.commandName = "Get Device Identity";
            newCommand.commandDescription = "Read the device identity information from the specified device.";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        /// <summary>Gets the events command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void GetEventsCommand(ref CommandDisplayList cl)
        {
            // Has no parameters, so the generic path carries only the device ID, name and code.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.GetEventData;
            newCommand.commandName = "Get Event Data";
            newCommand.commandDescription = "Read the recorded Events from from the specified device.";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        /// <summary>Sets the OBCU identifier command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void SetOBCUIdentCommand(ref CommandDisplayList cl)
        {
            // Both defaults are read from ObcuIdentityConfiguration at the moment this builder
            // runs. A list built before SetLocationName therefore keeps the old names until
            // GetObcuCommands is called again. Running the entry sends the values to
            // ObcuCmdProcessor.DoCommand and does not update the local configuration.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.SetOBCUIdentity;
            newCommand.commandName = "Set OBCU Identity";
            newCommand.commandDescription = "Update the Site and Location names for this OBCU.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Fleet Name",
                "The Fleet Name to set in this OBCU.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.String, ObcuIdentityConfiguration.SiteName));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Asset Name",
                "The Asset Name to set in this OBCU.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.String, ObcuIdentityConfiguration.LocationName));
            cl.Add(newCommand);
        }
        /// <summary>Forces the run OBCU scripts command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void ForceRunOBCUScriptsCommand(ref CommandDisplayList cl)
        {
            // Has no parameters. ForceOBCUScripts is one of the five codes that SendCommand routes
            // to ObcuCmdProcessor.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ForceOBCUScripts;
            newCommand.commandName = "Run each OBCU script once.";
            newCommand.commandDescription = "Read the scripts from the OBCU configuration and run each one time without conditions.";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        /// <summary>Forces the run OBCU scripts command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void ForceRunOBCUScriptsContCommand(ref CommandDisplayList cl)
        {
            // Key 1 is a UInt32 start/stop value defaulting to 1u, so running the entry unchanged
            // starts the continuous run. Per the label, entering 0 in the same entry stops it.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ForceOBCUScriptsContinuous;
            newCommand.commandName = "Run each OBCU script continuously, as fast as possible.";
            newCommand.commandDescription = "Read the scripts from the OBCU configuration and run each without conditions. ";
            newCommand.commandDescription += "Run them continuously as rapidly as possible.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Start (1) / Stop (0)",
                "The Data Structure Revision to load.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.UInt32, 1u));
            cl.Add(newCommand);
        }
        /// <summary>Forces the run OBCU scripts command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void ForceRunOBCUScriptsTimedCommand(ref CommandDisplayList cl)
        {
            // Has the same start/stop parameter and default as the continuous variant, but carries
            // ForceOBCUScriptsContinuousTimed. Both codes reach ObcuCmdProcessor.DoCommand.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ForceOBCUScriptsContinuousTimed;
            newCommand.commandName = "Run OBCU scripts continuously at the configured Script Timing.";
            newCommand.commandDescription = "Read the scripts from the OBCU configuration and run each if the conditions are met. ";
            newCommand.commandDescription += "Run them continuously at the configured script timing.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Start (1) / Stop (0)",
                "The Data Structure Revision to load.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.UInt32, 1u));
            cl.Add(newCommand);
        }
        public void ContinuousPingCommand(ref CommandDisplayList cl)
        {
            CommandDisplayItem newCommand = new CommandDisplayItem();
            // Has no parameters. SendCommand calls CmdProcessor.RunContinuousPingTest directly for
            // this code, without the device ID or paramList.
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ContinuousDevicePing;
            newCommand.commandName = "Continuous Device Ping";
            newCommand.commandDescription = "Ping each configured device continuously.";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        /// <summary>Obcus the probe command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void ObcuProbeCommand(ref CommandDisplayList cl)
        {
            // Has no parameters. For this code SendCommand does not use the selected device ID and
            // probes Command.DefaultObcuAddress instead.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ObcuProbe;
            newCommand.commandName = "OBCU Probe";
            newCommand.commandDescription = "Send a command continuously to the OBCU to force it into RE-Program mode.";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        /// <summary>Performs the bit command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void PerformBitCommand(ref CommandDisplayList cl)
        {
            // Takes the device type (combo), a temperature (Single, no default) and a RAM Enable
            // checkbox that defaults to true and has an empty description.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.DoBit;
            newCommand.commandName = "Run BIT Tests";
            newCommand.commandDescription = "Run Built-In-Tests to verify the sensor is functioning properly.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Device Type",
                "The HUMS Device type to being tested.",
                false,
                CommandDisplayParameterFieldCode.CDP_DeviceTypeCombo,
                TypeCode.String, null));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Current Temperature (C)",
                "The Current Temperature in degrees Celsius.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, null));
            newCommand.parameterList.Add(3, new CommandDisplayParameterItem(
                "RAM Enable",
                "",
                false,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, true));
            cl.Add(newCommand);
        }
        /// <summary> GetDebugDataCommand():
        /// Get the debug data from the device.
        /// </summary>
        /// <param name="cl"></param>
        public void GetDebugDataCommand(ref CommandDisplayList cl)
        {
            // Has no parameters and takes the generic path with the selected device ID.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.GetDebugData;
            newCommand.commandName = "Read Debug Data";
            newCommand.commandDescription = "Read the debug data from the selected device";
            newCommand.parameterList = null;
            cl.Add(newCommand);
        }
        /// <summary>Programs the trans new.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void ProgrammingWithIdCommand(ref CommandDisplayList cl)
        {
            // Has six parameters in fixed order. The manufacture date defaults to DateTime.UtcNow
            // as captured when the list is built, so a list kept for hours offers that earlier
            // time rather than the time of sending. The tuning factor defaults to 1.0F, and the
            // image path comes last at key 6.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ProgramSensorSetId;
            newCommand.commandName = "Program Sensor Set Device Type";
            newCommand.commandDescription = "Identify and Program a Sensor.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Device Type",
                "The HUMS Device type to program.",
                false,
                CommandDisplayParameterFieldCode.CDP_DeviceTypeCombo,
                TypeCode.String, null));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Device Manufacture Date",
                "The manufacture date for this specific HUMS Device.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.DateTime, DateTime.UtcNow));
            newCommand.parameterList.Add(3, new CommandDisplayParameterItem(
                "Tuning Factor",
                "The tuning factor for this specific HUMS Device.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.Single, 1.0F));
            newCommand.parameterList.Add(4, new CommandDisplayParameterItem(
                "Terminate Sensor?",
                "Terminate the sensor's RS485 chip.",
                false,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, null));
            newCommand.parameterList.Add(5, new CommandDisplayParameterItem(
                "Set Slew Rate Slow?",
                "Check for slew rate set to slow, leave unchecked for fast",
                false,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, null));
            newCommand.parameterList.Add(6, new CommandDisplayParameterItem(
                "Image File Path",
                "Full path and file name for the Firmware Image file containing the Program to load.",
                false,
                CommandDisplayParameterFieldCode.CDP_FileDlg,
                TypeCode.String, null));
            cl.Add(newCommand);
        }
        /// <summary>Programs the trans known ID.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void ProgrammingKnownIdCommand(ref CommandDisplayList cl)
        {
            // Asks only for the image path at key 1; no device type is requested.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ProgramSensorKnownId;
            newCommand.commandName = "Program Sensor Known Device Type";
            newCommand.commandDescription = "Program a Sensor.";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Image File Path",
                "Full path and file name for the Firmware Image file containing the Program to load.",
                false,
                CommandDisplayParameterFieldCode.CDP_FileDlg,
                TypeCode.String, null));
            cl.Add(newCommand);
        }

        /// <summary>Programs the trans known ID.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void ProgrammingDeviceKnownIdCommand(ref CommandDisplayList cl)
        {
            // Has the same code and single parameter as ProgrammingKnownIdCommand; only the labels
            // differ. SendCommand cannot tell the two apart and sends both through the generic
            // path.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ProgramSensorKnownId;
            newCommand.commandName = "Program Device (Known Device Type)";
            newCommand.commandDescription = "Program a Device.";

            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Image File Path",
                "Full path and file name for the Firmware Image file containing the Program to load.",
                false,
                CommandDisplayParameterFieldCode.CDP_FileDlg,
                TypeCode.String, null));
            cl.Add(newCommand);
        }

        /// <summary>Programs the trans full auto.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void ProgramSensorFullAuto(ref CommandDisplayList cl)
        {
            // SendCommand's ProgramSensorAuto branch reads keys 1 to 4 by position: type string,
            // reset-tuning flag, terminate flag, slow-slew flag. The combo uses the
            // AutoSelectProcessor field code. Key 2 is the only parameter in this class built with
            // the third constructor argument set to true, and it defaults to checked.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ProgramSensorAuto;
            newCommand.commandName = "Program Sensor";
            newCommand.commandDescription = "Identify and Program a Sensor.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Device Type",
                "The HUMS Device type to program.",
                false,
                CommandDisplayParameterFieldCode.CDP_DeviceTypeCombo_AutoSelectProcessor,
                TypeCode.String, null));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Set Tuning Data to 1?",
                "Reset the tuning factor to it's default value of 1",
                true,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, true));
            newCommand.parameterList.Add(3, new CommandDisplayParameterItem(
                "Terminate Sensor?",
                "Terminate the sensor's RS485 chip.",
                false,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, false));
            newCommand.parameterList.Add(4, new CommandDisplayParameterItem(
                "Set Slew Rate Slow?",
                "Check for slew rate set to slow, leave unchecked for fast",
                false,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, false));
            cl.Add(newCommand);
        }
        /// <summary>Programs the trans full auto.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void ProgramSensorFullAutoWithProtection(ref CommandDisplayList cl)
        {
            // Has three parameters. SendCommand's ProgramSensorAutoProtected branch reads the type
            // at key 1 and the terminate flag at key 2, and fixes the tuning-reset and slow-slew
            // arguments to false itself.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ProgramSensorAutoProtected;
            newCommand.commandName = "Program Sensor";
            newCommand.commandDescription = "Identify and Program a Sensor.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Device Type",
                "The HUMS Device type to program.",
                false,
                CommandDisplayParameterFieldCode.CDP_DeviceTypeCombo_AutoSelectProcessor,
                TypeCode.String, null));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Terminate Sensor?",
                "Terminate the sensor's RS485 chip.",
                false,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, false));
            newCommand.parameterList.Add(3, new CommandDisplayParameterItem(
                "Security PIN",
                "Contact support@vendor.example to request permission to perform this command.",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.String, null));


            cl.Add(newCommand);
        }
        /// <summary>Senses the identifier probe command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void SensorIdProbeCommand(ref CommandDisplayList cl)
        {
            // Both booleans default to false. SendCommand's ObcuProbeSensorId branch casts them to
            // bool, so they must stay at keys 1 and 2 and hold Boolean values.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ObcuProbeSensorId;
            newCommand.commandName = "Probe Sensor ID";
            newCommand.commandDescription = "Request the OBCU to probe a sensor to determine the Sensor ID.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Reset CAM ID to 0 if ID found?",
                "Flag to reset CAM ID to 0 if current ID found.",
                false,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, false));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Probe All Possible CAM IDs (slower)",
                "Flag to probe all CAM IDs.",
                false,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, false));
            cl.Add(newCommand);
        }
        /// <summary>Gets the device identifier probe command.
        /// 
        /// </summary>
        /// <param name="cl">The cl.</param>
        public void DeviceIdProbeCommand(ref CommandDisplayList cl)
        {
            // Shares ObcuProbeSensorId with SensorIdProbeCommand, so it reaches the same branch of
            // SendCommand. It must therefore keep the same layout of two booleans at keys 1 and 2.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ObcuProbeSensorId;
            newCommand.commandName = "Probe Device ID";
            newCommand.commandDescription = "Request the OBCU to probe a device to determine the Device ID.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Reset ID to 0 if ID found?",
                "Flag to reset ID to 0 if current ID found.",
                false,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, false));
            newCommand.parameterList.Add(2, new CommandDisplayParameterItem(
                "Probe All Possible CAM IDs (slower)",
                "Flag to probe all CAM IDs.",
                false,
                CommandDisplayParameterFieldCode.CDP_CheckBox,
                TypeCode.Boolean, false));
            cl.Add(newCommand);
        }
        public void ResetCamIdToZeroCommand(ref CommandDisplayList cl)
        {
            // The single String parameter has no default. SendCommand compares its ToString() with
            // the code shown in the label and throws ApplicationException when the value is null
            // or different.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.ResetCamIdToZero;
            newCommand.commandName = "Force Reset CAM ID to Zero";
            newCommand.commandDescription = "Force the Device hooked up to have their ID reset to 0, even when we don't know their current ID.";
            newCommand.parameterList = new CommandDisplayParameterList();
            newCommand.parameterList.Add(1, new CommandDisplayParameterItem(
                "Enter 1111 to confirm Reset",
                "Confirmation code to reset cam id to zero",
                false,
                CommandDisplayParameterFieldCode.CDP_Text,
                TypeCode.String, null));
            cl.Add(newCommand);
        }

        public void GetTempDataCommand(ref CommandDisplayList cl)
        {
            // Like AnalogInit, it never assigns parameterList. The code has no special case in
            // SendCommand, so it takes the generic path.
            CommandDisplayItem newCommand = new CommandDisplayItem();
            newCommand.commandCode = HUMS.ObcuCommand.MetaCommandCode.GetTempData;
            newCommand.commandName = "Get Temperature Data";
            newCommand.commandDescription = "Read the temperature data from a High-Speed Sensor";
            cl.Add(newCommand);
        }

        /// <summary>
        /// Returns both names through the ref parameters. These are the same configuration values
        /// that SetOBCUIdentCommand uses as its defaults.
        /// </summary>
        public void GetLocationName(ref String siteName, ref String locationName)
        {
            siteName = ObcuIdentityConfiguration.SiteName;
            locationName = ObcuIdentityConfiguration.LocationName;
        }
        /// <summary>
        /// Records the names through ObcuIdentityConfiguration.Add with a new ObcuIdentity. Nothing
        /// is sent to the OBCU here, unlike the Set OBCU Identity command run through SendCommand.
        /// </summary>
        public void SetLocationName(String siteName, String locationName)
        {
            ObcuIdentityConfiguration.Add(new ObcuIdentity(siteName, locationName));
        }
        public String GetLocationDisplayName()
        {
            return ObcuIdentityConfiguration.FullName;
        }

        /// <summary>
        /// Turns the configured devices into display items, each labelled by the device's
        /// ToString() and keyed by its id. A null from the configuration yields an empty list, so
        /// the caller never receives null.
        /// </summary>
        public List<DeviceDisplayItem> GetDevices()
        {
            List<DeviceDisplayItem> Devices = new List<DeviceDisplayItem>();
            List<OBCU_Device> configDevs = ObcuDeviceConfiguration.GetDevices();
            if (configDevs != null)
            {
                foreach (OBCU_Device dev in configDevs)
                {
                    Devices.Add(new DeviceDisplayItem(dev.ToString(), dev.id));
                }
            }
            return Devices;
        }
        /// <summary>
        /// devId is used by the generic path and by the calibration, test, auto-programming and CAM
        /// ID reset branches. It is not used for the OBCU-level codes, continuous ping, bus ping,
        /// OBCU probe or sensor-ID probe. Every branch that reaches a processor sets that
        /// processor's port first. Exceptions thrown by a processor propagate to the caller, as
        /// does the ApplicationException for a wrong confirmation code.
        /// </summary>
        public void SendCommand(UInt16 devId, CommandDisplayItem theCommand)
        {
            // Stays null when the item has no parameter list. Commands built with a null list
            // therefore hand the processor null rather than an empty list.
            HUMS.ObcuCommand.CmdProcParameterList paramList = null;
            if (theCommand.parameterList != null)
            {
                paramList = new HUMS.ObcuCommand.CmdProcParameterList();
                // Reads keys 1 through Count, so builders must number their parameters 1 to N
                // without gaps. Example: ProgramSensorFullAuto has four entries, Count is 4, and
                // paramList gets keys 1 to 4 carrying the same data. An empty list (Count 0) skips
                // the loop and leaves paramList empty but non-null.
                for (int paramIndex = 1; paramIndex <= theCommand.parameterList.Count; paramIndex++)
                {
                    // Only each item's data is copied; names, descriptions, field codes and types
                    // stay behind. The processors therefore see the values by position alone.
                    paramList.Add(paramIndex, theCommand.parameterList[paramIndex].data);
                }

            }
            // These five codes address the OBCU itself, so only the code and paramList are handed
            // to ObcuCmdProcessor, without a device ID.
            if ((theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.SetOBCUIdentity) ||
                (theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.SetSerialNumber) ||
                (theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.ForceOBCUScripts) ||
                (theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.ForceOBCUScriptsContinuous) ||
                (theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.ForceOBCUScriptsContinuousTimed))
            {
                // The port is set only on the OBCU processor here; CmdProcessor keeps whatever
                // port it was last given.
                ObcuCmdProcessor.SetComPort(this.selectedComPort);
                    ObcuCmdProcessor.DoCommand(theCommand.commandCode, paramList);
            }
            else if (theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.ContinuousDevicePing)
            {
                CmdProcessor.SetComPort(this.selectedComPort);
                CmdProcessor.RunContinuousPingTest();
            }
            else if (theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.PingBus)
            {
                CmdProcessor.SetComPort(this.selectedComPort);
                // The bus number travels inside paramList[1]; this branch does not read it.
                CmdProcessor.RunBusPingTest(paramList);
            }
            else if (theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.ObcuProbe)
            {
                CmdProcessor.SetComPort(this.selectedComPort);
                // Probes the fixed default OBCU address rather than the selected device.
                CmdProcessor.ProbeForObcu(HUMS.ObcuCommand.Command.DefaultObcuAddress);
            }
            else if (theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.ObcuProbeSensorId)
            {
                CmdProcessor.SetComPort(this.selectedComPort);
                // These are direct unboxing casts. A value that is not a boxed bool makes the cast
                // throw InvalidCastException, and a null makes it throw NullReferenceException,
                // before ProbeForSensorId runs.
                bool resetIdVal = (bool)paramList[1].paramValue;
                bool probeAll = (bool)paramList[2].paramValue;
                CmdProcessor.ProbeForSensorId(resetIdVal, probeAll);
            }
            else if (theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.AnalogCalibration)
            {
                CmdProcessor.SetComPort(this.selectedComPort);
                // No parameters are passed on; the calibration process is given the device ID
                // alone.
                CmdProcessor.AnalogCalibrationProcess(devId);
            }
            else if (theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.ProgramSensorAuto)
            {
                CmdProcessor.SetComPort(this.selectedComPort);
                // These positions match ProgramSensorFullAuto's keys 1 to 4. Reordering that
                // builder would swap these values or make one of the casts throw.
                String devType = (String)paramList[1].paramValue;
                Boolean setToDefaultTuning = (Boolean)paramList[2].paramValue;
                Boolean terminateSensor = (Boolean)paramList[3].paramValue;
                Boolean setSlewRateSlow = (Boolean)paramList[4].paramValue;
                CmdProcessor.AutoProgramSensorProcess(devId, devType, setToDefaultTuning, terminateSensor, setSlewRateSlow);
            }
            else if (theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.ProgramSensorAutoProtected)
            {
                CmdProcessor.SetComPort(this.selectedComPort);
                String devType = (String)paramList[1].paramValue;
                // The tuning reset and slow slew are fixed to false here rather than taken from
                // the parameters; only the type (key 1) and termination (key 2) come from
                // paramList.
                Boolean setToDefaultTuning = false;
                Boolean terminateSensor = (Boolean)paramList[2].paramValue;
                Boolean setSlewRateSlow = false;
                CmdProcessor.AutoProgramSensorProcess(devId, devType, setToDefaultTuning, terminateSensor, setSlewRateSlow);
            }
            else if (theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.ResetCamIdToZero)
            {
                // The check runs before the port is set, so an empty or wrong code throws without
                // calling the processor. The comparison is done on ToString() text, so an integer
                // value with the same digits passes just as the string does.
                if (paramList[1].paramValue != null && (paramList[1].paramValue).ToString() == "1111")
                {
                    CmdProcessor.SetComPort(this.selectedComPort);
                    CmdProcessor.SendCommand(devId, theCommand.commandName, theCommand.commandCode, paramList);
                }
                else
                {
                    throw new ApplicationException("Confirmation code incorrect.");
                }
            }
            else if (theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.HiSpeedCalibration)
            {
                CmdProcessor.SetComPort(this.selectedComPort);
                CmdProcessor.HiSpeedCalibrationProcess(devId);
            }
            else if (theCommand.commandCode == HUMS.ObcuCommand.MetaCommandCode.HiSpeedPrePottedTest)
            {
                CmdProcessor.SetComPort(this.selectedComPort);
                CmdProcessor.HiSpeedPrePotTestProcess(devId);
            }
            else
            {
                // Every code without a branch above goes here, including the parameterless ones.
                // The generic CmdProcessor.SendCommand receives the device ID, the display name,
                // the code and the paramList built above.
                CmdProcessor.SetComPort(this.selectedComPort);
                CmdProcessor.SendCommand(devId, theCommand.commandName, theCommand.commandCode, paramList);
            }
        }
        /// <summary>
        /// Forwards only to CmdProcessor; ObcuCmdProcessor receives no abort from this method.
        /// </summary>
        public void AbortCommand()
        {
            CmdProcessor.AbortCommand();
        }
    }
}
