using System;
using System.IO;
using System.Linq;
using HUMS.ObcuCommand;
using HUMS.ObcuDisplayModel;
using HUMS.Stubs;
using Xunit;

namespace HUMS.Obcu.Tests
{
    /// <summary>L14 reprogramming and identity, L15 destructive commands.</summary>
    public class ReprogrammingTests : IDisposable
    {
        readonly JobRunner job = new JobRunner();

        public void Dispose()
        {
            job.Dispose();
        }

        static byte[] Image(string path, int size)
        {
            // Byte i is i times 7 plus 3, wrapped to a byte, giving 3, 10, 17 and so on, so a
            // misplaced chunk would change the bytes compared.
            byte[] image = Enumerable.Range(0, size).Select(i => (byte)(i * 7 + 3)).ToArray();
            File.WriteAllBytes(path, image);
            return image;
        }

        /// <summary>
        /// Values are placed in order from parameterList index 1 upward, leaving index 0 as the
        /// builder made it.
        /// </summary>
        CommandDisplayItem Item(Action<CommandDefinition, CommandDisplayList> builder, params object[] values)
        {
            CommandDisplayItem item = job.Item(builder);
            for (int i = 0; i < values.Length; i++) item.parameterList[i + 1].ParameterValue = values[i];
            return item;
        }

        [Fact]
        public void ASessionTakesTheFirmwareFileInChunks()
        {
            byte[] image = Image("session-image.bin", 10000);
            SimDevice sensor = job.StandIn.Device(1);

            // The session starts by putting the sensor into boot-loader mode, which the next line
            // checks.
            Assert.Contains("Force Boot-Loader Interaction Command Succeeded for device on CAM ID 1.", job.Run(1, Item((c, l) => c.ForceBootReprogramCommand(ref l))));
            Assert.True(sensor.Bootloader);
            string messages = job.Run(1, Item((c, l) => c.ProgramDeviceCommand(ref l), Path.GetFullPath("session-image.bin")));
            Assert.Contains("Load Firmware Program Command Succeeded for device on CAM ID 1.", messages);
            Assert.Contains("Write Firmware Program to Flash Command Succeeded for device on CAM ID 1.", messages);
            Assert.Equal(3, job.StandIn.RequestsWithCode(SimDevice.SET_PROGRAM).Count);
            Assert.Equal(image, sensor.Firmware.ToArray());
            Assert.True(sensor.Flashed);
            Assert.Contains("End Boot-Loader Interaction Command Succeeded for device on CAM ID 1.", job.Run(1, Item((c, l) => c.EndBootReprogramCommand(ref l))));
            Assert.False(sensor.Bootloader);
            // Once the session has ended, the application descriptor holds the image length,
            // 10000, at offset 15.
            Assert.Equal(10000u, SimDevice.GetU32(sensor.AppDescriptor, 15));
        }

        [Fact]
        public void SetDeviceIdentityWritesTheHwConfigTarget()
        {
            // Keeps the current TZ value so it can be put back afterwards.
            string zone = Environment.GetEnvironmentVariable("TZ"), messages;
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");     // the manufacture date is UTC wherever the tool runs
            // Clearing the cached data makes TimeZoneInfo pick up the changed TZ for local time.
            TimeZoneInfo.ClearCachedData();
            try
            {
                // The parameters are device type, tuning factor and two flags, which the
                // assertions below read as terminated true and slow slew rate false.
                messages = job.Run(2, Item((c, l) => c.SetDeviceIdCommand(ref l), "Tach Sensor", 0.75f, true, false));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                // Restores the zone and clears the cache again, even if the command threw.
                TimeZoneInfo.ClearCachedData();
            }
            Assert.Contains("Set Device Type Command Succeeded for device on CAM ID 2.", messages);
            SimDevice sensor = job.StandIn.Device(2);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The manufacture time at descriptor offset 9 must fall within the last minute as Unix
            // seconds, which a local Tokyo time, nine hours ahead, would not.
            Assert.InRange(SimDevice.GetU32(sensor.MfgDescriptor, 9), now - 60, now);
            // The Tach Sensor type gives hardware target 4.
            Assert.Equal(4, sensor.HwTarget);
            Assert.Equal(0.75f, sensor.TuningFactor);
            Assert.True(sensor.Terminated);
            Assert.False(sensor.SlewRateSlow);
        }

        [Fact]
        public void ProgramSensorSetDeviceTypeWritesIdentityAndFirmware()
        {
            byte[] image = Image("typed-image.bin", 5000);
            // The parameters are device type, manufacture date, tuning, terminated false, slow
            // slew rate true and the image path; the single job enters the boot-loader, writes
            // identity and firmware, and leaves it.
            CommandDisplayItem item = Item((c, l) => c.ProgrammingWithIdCommand(ref l), "High Speed Sensor",
                new DateTime(2020, 1, 2), 0.9f, false, true, Path.GetFullPath("typed-image.bin"));
            string messages = job.Run(1, item);

            Assert.Contains("End Boot-Loader Interaction Command Succeeded for device on CAM ID 1.", messages);
            SimDevice sensor = job.StandIn.Device(1);
            Assert.Equal(image, sensor.Firmware.ToArray());
            Assert.Equal(2, sensor.HwTarget);
            // The descriptor holds the given date as Unix seconds at midnight UTC.
            Assert.Equal(1577923200u, SimDevice.GetU32(sensor.MfgDescriptor, 9));
            Assert.Equal(0.9f, sensor.TuningFactor);
            Assert.True(sensor.SlewRateSlow);
            Assert.False(sensor.Bootloader);

            // An empty image path is refused by SendCommand itself, with an ApplicationException.
            item.parameterList[6].ParameterValue = "";
            Assert.Throws<ApplicationException>(() => job.CmdDef.SendCommand(1, item));
        }

        [Fact]
        public void ProgramSensorKnownDeviceTypeKeepsTheIdentity()
        {
            byte[] image = Image("known-image.bin", 4096);
            // The copy is taken before the job so the identity can be compared afterwards.
            byte[] identity = (byte[])job.StandIn.Device(2).MfgDescriptor.Clone();
            string messages = job.Run(2, Item((c, l) => c.ProgrammingKnownIdCommand(ref l), Path.GetFullPath("known-image.bin")));

            Assert.Contains("Write Firmware Program to Flash Command Succeeded for device on CAM ID 2.", messages);
            Assert.Contains("End Boot-Loader Interaction Command Succeeded for device on CAM ID 2.", messages);
            Assert.Equal(image, job.StandIn.Device(2).Firmware.ToArray());
            Assert.Equal(identity, job.StandIn.Device(2).MfgDescriptor);
            // No SET_DEVICEID request was sent, so the identity stays as it was.
            Assert.Empty(job.StandIn.RequestsWithCode(SimDevice.SET_DEVICEID));
        }

        [Fact]
        public void ProgramSensorFullAutoPicksTheFirmwareAndResetsTheTuning()
        {
            // The full-auto command picks its firmware from this folder by device type, so the
            // test writes one image there named for the high speed sensor.
            string folder = @"C:\OBCU_SIM\firmware";
            string file = Path.Combine(folder, "hi-speed-sensor-v1.2.3.bin");
            Directory.CreateDirectory(folder);
            byte[] image = Image(file, 6000);
            SimDevice sensor = job.StandIn.Device(1);
            // Puts tuning 0.8 at descriptor offset 13 so that the reset to 1.0 can be seen.
            SimDevice.PutF32(sensor.MfgDescriptor, 13, 0.8f);
            sensor.FlashMilliseconds = 31000;   // longer than three tries of the ordinary timeout
            try
            {
                CommandDisplayItem item = Item((c, l) => c.ProgramSensorFullAuto(ref l), "High Speed Sensor", true, true, false);
                int start = job.Events.Count;
                job.CmdDef.SendCommand(1, item);
                // The flash takes 31 seconds, so the Success window is waited for up to 90
                // seconds.
                Person.Click("Success", "OK", 90);
                string messages = job.WaitForEnd(start);

                Assert.Contains("Sensor Programming Process Complete", messages);
                Assert.Equal(image, sensor.Firmware.ToArray());
                Assert.Equal(1.0f, sensor.TuningFactor);
                Assert.True(sensor.Terminated);
                Assert.Equal(2, sensor.HwTarget);

                // a device type the sensor's boot-loader cannot take
                item.parameterList[1].ParameterValue = "Analog Sensor";
                // The Analog Sensor run raises a Programming Error box and then a FAIL box. The
                // only FORCE_REPROGRAM request overall comes from the first run, so this one never
                // entered the boot-loader.
                start = job.Events.Count;
                job.CmdDef.SendCommand(1, item);
                Person.Click("Programming Error");
                Person.Click("FAIL");
                Assert.Contains("Sensor Programming Process Complete", job.WaitForEnd(start));
                Assert.Single(job.StandIn.RequestsWithCode(SimDevice.FORCE_REPROGRAM));

                // an image the sensor's flash cannot hold: the upload fails, though the flash step answers
                item.parameterList[1].ParameterValue = "High Speed Sensor";
                // The flash now answers at once, but a 4096-byte flash cannot hold the 6000-byte
                // image.
                sensor.FlashMilliseconds = 0;
                sensor.FlashSize = 4096;
                start = job.Events.Count;
                job.CmdDef.SendCommand(1, item);
                Person.Click("FAIL");
                messages = job.WaitForEnd(start);
                Assert.Contains("Load Firmware Program Command Failed for device on CAM ID 1.", messages);
                Assert.Contains("Write Firmware Program to Flash Command Succeeded for device on CAM ID 1.", messages);

                // no firmware of the sensor's type in the folder: said so, nothing is reprogrammed
                File.Delete(file);
                // Counting before and after shows that no new boot-loader request is made.
                int reprograms = job.StandIn.RequestsWithCode(SimDevice.FORCE_REPROGRAM).Count;
                start = job.Events.Count;
                job.CmdDef.SendCommand(1, item);
                Person.Click("Programming Error");
                Person.Click("FAIL");
                Assert.Contains("Sensor Programming Process Complete", job.WaitForEnd(start));
                Assert.Equal(reprograms, job.StandIn.RequestsWithCode(SimDevice.FORCE_REPROGRAM).Count);
            }
            finally
            {
                // File.Delete does nothing when the file is already gone, as after the last case,
                // so the folder is still emptied before it is removed.
                File.Delete(file);
                Directory.Delete(folder);
            }
        }

        [Fact]
        public void DestructiveCommandsNeedTheDcmPin()
        {
            SimDevice sensor = job.StandIn.Device(1);
            // The values are the PIN and two flags selecting the config clear and the SPI flash
            // clear; 4321 is refused, and neither clear happens.
            CommandDisplayItem item = Item((c, l) => c.SetDestructiveModeCommand(ref l), (short)4321, true, true);
            string messages = job.Run(1, item);
            Assert.Contains("Set Destructive Command Mode Command Failed for device on CAM ID 1.", messages);
            Assert.False(sensor.ConfigCleared || sensor.SpiFlashCleared);

            item.parameterList[1].ParameterValue = (short)1234;
            messages = job.Run(1, item);
            // The PIN entered as 1234 arrives in the SET_DCM payload as the 16-bit value 0x1234.
            Assert.Equal(0x1234, SimDevice.GetU16(job.StandIn.RequestsWithCode(SimDevice.SET_DCM).Last().Payload, 0));
            Assert.Contains("Destructive Command Clr Data Config Command Succeeded for device on CAM ID 1.", messages);
            Assert.Contains("Destructive Command Clr SPI Flash Command Succeeded for device on CAM ID 1.", messages);
            Assert.True(sensor.ConfigCleared && sensor.SpiFlashCleared);
            // The job ends complete, and its last request to the device is a ping.
            Assert.Equal(CommandProgressType.CommandComplete, job.Events.Last().progressResult);
            Assert.Equal(SimDevice.PING, job.StandIn.Requests.Last().Code);
        }
    }
}
