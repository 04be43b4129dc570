using System;
using System.IO;
using System.Linq;
using System.Threading;
using HUMS.Configuration;
using HUMS.ObcuCommand;
using HUMS.ObcuCommunication;
using HUMS.ObcuDisplayModel;
using HUMS.Stubs;
using Xunit;

namespace HUMS.Obcu.Tests
{
    /// <summary>The window's seven commands (AddCommands), driven as the window drives them.</summary>
    public class WindowCommandTests : IDisposable
    {
        readonly JobRunner job = new JobRunner();

        public void Dispose()
        {
            job.Dispose();
        }

        CommandProgressEventArgs Last
        {
            // The count and the element are read under the same lock on job.Events, so an event
            // added at the same moment cannot split the read. On an empty list the index is -1 and
            // the read fails.
            get { lock (job.Events) return job.Events[job.Events.Count - 1]; }
        }

        void OnlyAttached(ushort camId)
        {
            // Marks as attached only the devices whose CamId equals camId and detaches every other
            // one.
            foreach (SimDevice d in job.StandIn.Devices) d.Attached = d.CamId == camId;
        }

        [Fact]
        public void PingDeviceIsEchoedByAConfiguredSensorAndTimesOutWithoutOne()
        {
            CommandDisplayItem ping = job.Item((c, l) => c.PingCommand(ref l));
            string messages = job.Run(1, ping);
            Assert.Contains("Ping Command Succeeded for device on CAM ID 1.", messages);
            Assert.Equal(CommandProgressType.CommandComplete, Last.progressResult);

            messages = job.Run(9, ping);
            Assert.Contains("Ping Command Timed Out for device on CAM ID 9.", messages);
            Assert.Equal(CommandProgressType.CommandFailed, Last.progressResult);
        }

        [Fact]
        public void LineNoiseWithALengthNoReplyCanHaveIsDroppedAndTheNextReplyRead()
        {
            byte[] reply = ObcuStandIn.Frame(1, 0x0000, new byte[] { 7, 8 });
            foreach (ushort length in new ushort[] { 0xFFF0, 0x0000 })
            {
                // Bytes 2 and 3 of the noise hold the tested length, high byte first. Both 0xFFF0
                // and 0x0000 must be rejected.
                byte[] buffer = new byte[8192], dest = null, noise = { 0xA5, 0x5A, (byte)(length >> 8), (byte)length, 0x0C, 0x01 };
                noise.CopyTo(buffer, 0);
                int count = noise.Length;
                // With only noise in the buffer there is no reply to extract. The reply is then
                // appended at whatever count this call left behind, so the second call has to skip
                // past the noise to reach it.
                Assert.Equal(Command.ResponseStatus.Fail, Command.ExtractResponse(0xF000, ref buffer, ref count, ref dest));
                reply.CopyTo(buffer, count);
                count += reply.Length;
                Assert.Equal(Command.ResponseStatus.Success, Command.ExtractResponse(0xF000, ref buffer, ref count, ref dest));
                Assert.Equal(new byte[] { 7, 8 }, dest);
            }
        }

        [Fact]
        public void AnUnpluggedAdapterIsReportedOnceASecondNotInAFlood()
        {
            PseudoTerminal adapter = new PseudoTerminal();
            SerialCommLink link = new SerialCommLink(adapter.SlaveName, 500000);
            int errors = 0;
            link.ReceiveCompleted += (s, e) => { if (e.receiveResult == ReceiveResponseType.ConnectionError) Interlocked.Increment(ref errors); };
            adapter.Dispose();
            // After 2.5 s without an adapter, a once-a-second report gives about two
            // ConnectionError events, which the range 1 to 3 allows for. A report on every read
            // would go far past 3.
            Thread.Sleep(2500);
            link.Close();
            Assert.InRange(errors, 1, 3);
        }

        [Fact]
        public void PingEntireBusPingsEveryDeviceOfTheBus()
        {
            CommandDisplayItem ping = job.Item((c, l) => c.PingBusCommand(ref l));
            string messages = job.Run(1, ping);
            foreach (int cam in new[] { 1, 2, 3 })
                Assert.Contains("Ping Command Succeeded for device on CAM ID " + cam + ".", messages);
            Assert.EndsWith("Bus Ping Complete", messages.TrimEnd());
            // Every PING request sent during the bus ping has to carry a 1024-byte payload.
            Assert.All(job.StandIn.RequestsWithCode(SimDevice.PING), r => Assert.Equal(1024, r.Payload.Length));

            // Parameter 1 is the channel. 4 falls outside 1 to 3, while 2 passes the range check
            // but has no configured devices, so each run ends with its own error line.
            ping.parameterList[1].ParameterValue = 4;
            Assert.EndsWith("Error: Channel must be between 1 and 3.", job.Run(1, ping).TrimEnd());
            ping.parameterList[1].ParameterValue = 2;
            Assert.EndsWith("Error: No Devices present in configuration for channel 2", job.Run(1, ping).TrimEnd());
        }

        [Fact]
        public void ProbeDeviceIdFindsTheAttachedSensorAndResetsItToZero()
        {
            OnlyAttached(2);
            CommandDisplayItem probe = job.Item((c, l) => c.DeviceIdProbeCommand(ref l));
            // With parameter 1 false, the probe only searches: CAM ID 1 times out and the run
            // stops at CAM ID 2, the only attached device.
            probe.parameterList[1].ParameterValue = false;
            string messages = job.Run(1, probe);
            Assert.Contains("Ping Command Timed Out for device on CAM ID 1.", messages);
            Assert.EndsWith("Ping Command Succeeded for device on CAM ID 2.", messages.TrimEnd());

            probe.parameterList[1].ParameterValue = true;
            messages = job.Run(1, probe);
            Assert.EndsWith("Ping Command Succeeded for device on CAM ID 0.", messages.TrimEnd());
            Assert.Equal(0, job.StandIn.Devices[2].CamId);
        }

        [Fact]
        public void ChangeDeviceIdMovesTheSensorAndSelectsItsNewEntry()
        {
            SimDevice sensor = job.StandIn.Device(1);
            job.StandIn.Device(3).Attached = false;
            CommandDisplayItem change = job.Item((c, l) => c.SetDeviceId(ref l));
            // Before Device ID is given, SendCommand throws at once instead of starting a run.
            Assert.Contains("Parameter 'Device ID' for 'Change Device ID' Command not found.", Assert.Throws<ApplicationException>(() => job.CmdDef.SendCommand(1, change)).Message);

            change.parameterList[1].ParameterValue = (short)3;
            string messages = job.Run(1, change);
            Assert.EndsWith("Ping Command Succeeded for device on CAM ID 3.", messages.TrimEnd());
            Assert.Equal(3, sensor.CamId);
            // After the move, the only selected entry must be the configuration index of the
            // device whose id is 3.
            Assert.Equal(new[] { ObcuDeviceConfiguration.GetDevices().FindIndex(d => d.id == 3) }, job.SelectedIndexes);
        }

        [Fact]
        public void ProgramSensorLoadsTheFirmwareOfItsTypeAndWritesItsIdentity()
        {
            string folder = @"C:\OBCU_SIM\firmware", file = Path.Combine(folder, "hums-hi-speed-sensor-v1.2.3.bin");
            byte[] image = new byte[10000];
            new Random(7).NextBytes(image);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(file, image);
            try
            {
                SimDevice sensor = job.StandIn.Device(1);
                CommandDisplayItem program = job.Item((c, l) => c.ProgramSensorFullAutoWithProtection(ref l));
                program.parameterList[1].ParameterValue = "Analog Sensor";
                program.parameterList[2].ParameterValue = true;
                program.parameterList[3].ParameterValue = HUMS.AppConfiguration.Config.SecurityPin;
                // With the type set to Analog Sensor, the run still reaches the completion message
                // but sends no FORCE_REPROGRAM request.
                Assert.EndsWith("Sensor Programming Process Complete", job.Run(1, program, "Programming Error", "FAIL").TrimEnd());
                Assert.Empty(job.StandIn.RequestsWithCode(SimDevice.FORCE_REPROGRAM));

                program.parameterList[1].ParameterValue = "High Speed Sensor";
                string messages = job.Run(1, program, "Success");
                Assert.Equal(6, job.StandIn.RequestsWithCode(SimDevice.GET_DEVICEID).Count);
                // The 10000-byte image goes out as chunks of 4096, 4096 and 1808 bytes once the 12
                // extra payload bytes per request are subtracted, and 4096 + 4096 + 1808 = 10000.
                Assert.Equal(new[] { 4096, 4096, 1808 }, job.StandIn.RequestsWithCode(SimDevice.SET_PROGRAM).Select(r => r.Payload.Length - 12));
                Assert.Equal(image, sensor.Firmware.ToArray());
                Assert.True(sensor.Flashed && sensor.Terminated && !sensor.Bootloader);
                Assert.Equal(2, sensor.HwTarget);
                Assert.EndsWith("Sensor Programming Process Complete", messages.TrimEnd());
            }
            finally
            {
                // The file is deleted before the folder because Directory.Delete without recursion
                // only removes an empty folder.
                File.Delete(file);
                Directory.Delete(folder);
            }
        }

        [Fact]
        public void GetDeviceIdentityPrintsTheThreeDescriptors()
        {
            CommandDisplayItem identity = job.Item((c, l) => c.GetDeviceIdCommand(ref l));
            string messages = job.Run(1, identity);
            Assert.Contains("Device Manufacturer Info", messages);
            Assert.Contains("Hardware Target : \tHigh Speed Sensor", messages);
            Assert.Contains("Serial Number : \t\t1001", messages);
            Assert.Contains("Application Info", messages);
            Assert.Contains("App Version Num : \t1.2.3", messages);
            Assert.Contains("Boot-Loader Info", messages);
            Assert.Contains("Boot-Loader Version Num : \t1.0.0", messages);
            Assert.Equal(CommandProgressType.CommandComplete, Last.progressResult);
        }

        [Fact]
        public void ObcuProbeRetriesUntilTheObcuAnswersOrIsAborted()
        {
            SimDevice obcu = job.StandIn.Device(ObcuStandIn.ObcuCamId);
            // Two ignored requests mean the probe must send FORCE_REPROGRAM three times before it
            // is answered. 0xFF00 is 65280, the CAM ID in the success message.
            obcu.IgnoreRequests = 2;
            CommandDisplayItem probe = job.Item((c, l) => c.ObcuProbeCommand(ref l));
            string messages = job.Run(0xFF00, probe);
            Assert.EndsWith("Force Boot-Loader Interaction Command Succeeded for device on CAM ID 65280.", messages.TrimEnd());
            Assert.Equal(3, job.StandIn.RequestsWithCode(SimDevice.FORCE_REPROGRAM).Count);

            obcu.IgnoreRequests = 1000;
            // The event count taken before the send lets WaitForEnd look only at this run's
            // events.
            int start = job.Events.Count;
            job.CmdDef.SendCommand(0xFF00, probe);
            Thread.Sleep(2500);
            job.CmdDef.AbortCommand();
            Assert.EndsWith("Command processing aborted by user.", job.WaitForEnd(start).TrimEnd());
            Assert.Equal(CommandProgressType.CommandAborted, Last.progressResult);
            int sent = job.StandIn.RequestsWithCode(SimDevice.FORCE_REPROGRAM).Count;
            // Once aborted, the probe must stop sending. The request count taken after the abort
            // has to stay the same across a further 1.5 s.
            Thread.Sleep(1500);
            Assert.Equal(sent, job.StandIn.RequestsWithCode(SimDevice.FORCE_REPROGRAM).Count);
        }
    }
}
