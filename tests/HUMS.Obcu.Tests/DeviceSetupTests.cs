using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using HUMS.Configuration;
using HUMS.ObcuDisplayModel;
using HUMS.Stubs;
using Xunit;

namespace HUMS.Obcu.Tests
{
    /// <summary>L1, L2, L7-L13: time, CAM IDs, configuration, BIT, events, indicator, temperature, debug, speed.</summary>
    public class DeviceSetupTests : IDisposable
    {
        readonly JobRunner job = new JobRunner();

        public void Dispose()
        {
            job.Dispose();
        }

        /// <summary>
        /// Values are placed in order from parameterList index 1 upward, leaving index 0 as the
        /// builder made it; two values, for example, fill indexes 1 and 2.
        /// </summary>
        CommandDisplayItem Item(Action<CommandDefinition, CommandDisplayList> builder, params object[] values)
        {
            CommandDisplayItem item = job.Item(builder);
            for (int i = 0; i < values.Length; i++)
                item.parameterList[i + 1].ParameterValue = values[i];
            return item;
        }

        [Fact]
        public void SetTimeIsBroadcastToEveryDevice()
        {
            Assert.Contains("Set Device Time Command Sent.", job.Run(1, job.Item((c, l) => c.SetTimeCommand(ref l))));
            Assert.Equal(0xFFFF, job.StandIn.RequestsWithCode(SimDevice.SET_TIME).Single().Destination);
            // Each clock must lie between three seconds before and one second after the moment of
            // checking, which leaves room for the time the job takes.
            Assert.All(job.StandIn.Devices, d => Assert.InRange((d.Clock - DateTime.UtcNow).TotalSeconds, -3, 1));
        }

        [Fact]
        public void CamIdToZeroThenInitialAddress()
        {
            // Sent to device 1, the command leaves the sensor held in Devices[1] answering on CAM
            // ID 0; the next lines check that it is the same object.
            string m = job.Run(1, job.Item((c, l) => c.AddressZeroCommand(ref l)));
            Assert.Contains("Ping Command Succeeded for device on CAM ID 0.", m);
            SimDevice dev = job.StandIn.Device(0);
            Assert.Same(job.StandIn.Devices[1], dev);

            // The new address 7 is sent to CAM ID 0, and the messages show the job then pings the
            // device at its new ID.
            m = job.Run(0, Item((c, l) => c.SetInitialAddressCommand(ref l), (short)7));
            Assert.Contains("Set CAM ID Command Succeeded for device on CAM ID 0.", m);
            Assert.Contains("Ping Command Succeeded for device on CAM ID 7.", m);
            Assert.Equal(7, dev.CamId);
        }

        [Fact]
        public void SetAnyDeviceCamId()
        {
            // The first value picks the device now on CAM ID 2 and the second is its new ID; the
            // device found on 9 afterwards is the tach sensor.
            string m = job.Run(1, Item((c, l) => c.AddressAnyDeviceCommand(ref l), (short)2, (short)9));
            Assert.Contains("Ping Command Succeeded for device on CAM ID 9.", m);
            Assert.Equal("tach", job.StandIn.Device(9).Type);
        }

        [Fact]
        public void ForceResetCamIdToZeroOnlyWithConfirmation()
        {
            CommandDisplayItem reset = Item((c, l) => c.ResetCamIdToZeroCommand(ref l), "0000");
            Assert.Equal("Confirmation code incorrect.", Assert.Throws<ApplicationException>(() => job.CmdDef.SendCommand(1, reset)).Message);
            Assert.Empty(job.StandIn.Requests);

            job.StandIn.Devices[2].Attached = job.StandIn.Devices[3].Attached = false;   // one sensor hooked up
            reset.parameterList[1].ParameterValue = "1111";
            string m = job.Run(1, reset);
            Assert.Contains("Ping Command Succeeded for device on CAM ID 0.", m);
            // With only that sensor attached, the accepted reset moves it to CAM ID 0.
            Assert.Equal(0, job.StandIn.Devices[1].CamId);
        }

        [Fact]
        public void LoadDeviceConfigurationThenGetWhatTheDeviceHolds()
        {
            string m = job.Run(1, job.Item((c, l) => c.SetConfigurationCommand(ref l)));
            Assert.Contains("Set Configuration Command Succeeded for device on CAM ID 1.", m);
            Assert.Equal("<acqcfg fg=\"1\"><gain>1</gain></acqcfg>", job.StandIn.Device(1).Configs[1]);

            m = job.Run(1, Item((c, l) => c.GetConfigurationCommand(ref l), (short)1));
            // The read-back text has a line break inserted before each tag, so the expected string
            // spells those breaks out.
            Assert.Contains("The loaded configuration string is:\n\r\n<acqcfg fg=\"1\">\r\n<gain>1\r\n</gain>\r\n</acqcfg>", m);
        }

        [Fact]
        public void MultiPartConfigurationOver4096CharactersGoesInParts()
        {
            string large = "HUMS_ObcuDevConfig_Large.xml";
            // Copies the rig configuration with 300 extra tap elements of 16 characters each (4800
            // characters), which takes the device configuration past 4096 characters.
            File.WriteAllText(HUMS.AppConfiguration.Config.ConfigPath + large, File.ReadAllText(HUMS.AppConfiguration.Config.ConfigPath + JobRunner.ConfigName)
                .Replace("<gain>1</gain></acqcfg>", "<gain>1</gain>" + string.Concat(Enumerable.Repeat("<tap>0.125</tap>", 300)) + "</acqcfg>"));
            // Reading the enlarged file replaces the loaded configuration, so the multi-part
            // command that follows sends the large version.
            Assert.True(ObcuDeviceConfiguration.ReadConfig(large, true));
            string m = job.Run(1, job.Item((c, l) => c.SetMpConfigurationCommand(ref l)));
            Assert.Contains("Set Multi-Part Configuration Command Succeeded for device on CAM ID 1.", m);
            // The oversized text goes out as two SET_MP_CONFIG requests, and the device ends up
            // holding the whole of it, identical to the loaded configuration for device 1.
            Assert.Equal(2, job.StandIn.RequestsWithCode(SimDevice.SET_MP_CONFIG).Count);
            Assert.Equal(ObcuDeviceConfiguration.DeviceConfig(1, 0), job.StandIn.Device(1).Configs[1]);
            Assert.True(job.StandIn.Device(1).Configs[1].Length > 4096);
        }

        [Fact]
        public void BitPassesAndAFailedBitIsReportedAsFailed()
        {
            CommandDisplayItem bit = Item((c, l) => c.PerformBitCommand(ref l), "High Speed Sensor", 25f, true);
            string m = job.Run(1, bit);
            Assert.Contains("Test Status is : PASSED", m);
            XElement result = XDocument.Load(AcquisitionTests.ResultFile(m, "_BIT_cam1-")).Root.Element("data");
            Assert.Equal("0", (string)result.Element("ram").Attribute("fault"));
            Assert.Equal("24.5", (string)result.Element("temp").Attribute("meas"));

            // Raising the reference to 80 makes the temperature test fail with fault code 1.
            bit.parameterList[2].ParameterValue = 80f;
            int start = job.Events.Count;
            // Sent directly rather than through Run, so the window captioned BIT Results that this
            // failing run opens can be dismissed before waiting for the end.
            job.CmdDef.SendCommand(1, bit);
            Person.Click("BIT Results");
            m = job.WaitForEnd(start);
            Assert.Contains("Temperature Test : Fault Code = 1 Reference = 80 Measured = 24.5", m);
            Assert.Contains("Test Status is : FAILED", m);
        }

        [Fact]
        public void EventDataIsWhatHappenedToTheDevice()
        {
            CommandDisplayItem events = job.Item((c, l) => c.GetEventsCommand(ref l));
            Assert.Contains("No events found.", job.Run(1, events));

            // Each set-time command logs one event on device 1, giving three records.
            for (int i = 0; i < 3; i++)
                job.Run(1, job.Item((c, l) => c.SetTimeCommand(ref l)));
            string m = job.Run(1, events);  // two replies: two records, one still to come; then the last one
            Assert.Contains("Get Events Command Succeeded for device on CAM ID 1.", m);
            XElement[] ev = XDocument.Load(AcquisitionTests.ResultFile(m, "_EVNT_dev1-")).Root.Element("events").Elements("event").ToArray();
            Assert.Equal(3, ev.Length);
            // The third record comes from the last time set: an information event whose text is
            // Time set.
            Assert.Equal("InformationEvent", (string)ev[2].Attribute("type"));
            Assert.Equal("Time set", ev[2].Value);
        }

        [Fact]
        public void SetIndicatorOutput()
        {
            // The values are the indicator index, its state and its intensity, so indicator 2 of
            // the device on CAM ID 3 ends with state 2 and intensity 5.
            string m = job.Run(3, Item((c, l) => c.SetIndicatorCommand(ref l), 2u, 2u, 5u));
            Assert.Contains("Set Analog Indicator Output Command Succeeded for device on CAM ID 3.", m);
            Assert.Equal(2, job.StandIn.Device(3).IndicatorState[2]);
            Assert.Equal(5, job.StandIn.Device(3).IndicatorIntensity[2]);
        }

        [Fact]
        public void GetTemperatureDataReportsTheSensorsTemperature()
        {
            job.StandIn.Device(1).TemperatureC = 31.25f;
            string m = job.Run(1, job.Item((c, l) => c.GetTempDataCommand(ref l)));
            Assert.Contains("Temperature Acquisition Suceeded with Value: 31.25 C", m);
        }

        [Fact]
        public void ReadDebugData()
        {
            string m = job.Run(1, job.Item((c, l) => c.GetDebugDataCommand(ref l)));
            Assert.Contains("No Debug Data decode method found for device on CAM ID 1.", m);
            Assert.Contains(" Command Succeeded for device on CAM ID 1.", m);    // the code has no friendly name for it
        }

        [Fact]
        public void ChangeSpeedIsBroadcastAndLaterCommandsStillReachTheDevice()
        {
            CommandDisplayItem speed = Item((c, l) => c.ChangeSpeedCommand(ref l), 1);
            // The speed change is only sent, not answered, so the report is "Command Sent.", yet
            // every device takes speed code 1.
            Assert.Contains("Command Sent.", job.Run(1, speed));
            Assert.All(job.StandIn.Devices, d => Assert.Equal(1, d.SpeedCode));
            // A ping straight afterwards shows that commands still reach device 1 at the changed
            // speed.
            Assert.Contains("Ping Command Succeeded for device on CAM ID 1.", job.Run(1, job.Item((c, l) => c.PingCommand(ref l))));

            // Sending code 0 the same way puts device 1 back to speed code 0.
            speed.parameterList[1].ParameterValue = 0;
            job.Run(1, speed);
            Assert.Equal(0, job.StandIn.Devices[1].SpeedCode);
        }
    }
}
