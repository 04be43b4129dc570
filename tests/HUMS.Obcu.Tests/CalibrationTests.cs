using System;
using System.IO;
using System.Linq;
using HUMS.AppConfiguration;
using HUMS.ObcuDisplayModel;
using HUMS.Stubs;
using Xunit;

namespace HUMS.Obcu.Tests
{
    /// <summary>L16 analog calibration, L17 high-speed sensor test and calibration.</summary>
    public class CalibrationTests : IDisposable
    {
        readonly JobRunner job = new JobRunner();

        /// <summary>
        /// The Directory.Exists check covers a run with no data folder yet. Clearing the old files
        /// also means NewestCalibrationFile sees only files this test wrote.
        /// </summary>
        public CalibrationTests()
        {
            // a calibration file read in the same second as an earlier one is written over it
            foreach (string file in Directory.Exists(Config.DataFilePath) ? Directory.GetFiles(Config.DataFilePath, "AnalogCalibration_*.txt") : new string[0])
                File.Delete(file);
        }

        public void Dispose()
        {
            job.Dispose();
        }

        static string NewestCalibrationFile()
        {
            // Returns the contents of the newest calibration file, not its path, and throws if
            // there is none.
            return File.ReadAllText(new DirectoryInfo(Config.DataFilePath).GetFiles("AnalogCalibration_*.txt").OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
        }

        [Fact]
        public void AnalogCalibrationCollectsZeroThenStopsAtTheSignalGenerator()
        {
            SimDevice analog = job.StandIn.Device(3);
            string messages = job.Run(3, job.Item((c, l) => c.AnalogCalibration(ref l)), "Calibration 0 Collect", "Signal Generator On");

            Assert.Contains("Sending Collect 0 Data Command on CAM ID: 3", messages);
            Assert.Contains("ERROR - Analog Calibration Process Failed on CAM ID: 3.", messages);
            Assert.Equal(new[] { -0.05f, 0.03f }, analog.CalOffset);
            Assert.Contains("<asmcnfg", analog.Configs[0]);
            Assert.Contains("<acqcfg", analog.Configs[1]);
            // No request of the second calibration stage reached the bus, so the process ended at
            // the signal generator step.
            Assert.Empty(job.StandIn.RequestsWithCode(SimDevice.START_ANACAL_S2));
        }

        [Fact]
        public void CalibrationDataIsSetReadBackAndReset()
        {
            SimDevice analog = job.StandIn.Device(3);
            CommandDisplayItem set = job.Item((c, l) => c.SetCalDataCommand(ref l));
            // Slot 1 picks the channel index, and index 1 is the one reported below as Channel 2.
            // Slots 2 and 3 carry scale 1.5 and offset 0.25.
            set.parameterList[1].ParameterValue = 1f;
            set.parameterList[2].ParameterValue = 1.5f;
            set.parameterList[3].ParameterValue = 0.25f;
            Assert.Contains("Set Analog Calibration Data Command Succeeded for device on CAM ID 3.", job.Run(3, set));
            Assert.Equal(1.5f, analog.CalScale[1]);

            string messages = job.Run(3, job.Item((c, l) => c.GetCalDataCommand(ref l)), "Calibration Value Warnings");
            // The set succeeded, and reading the value back only warns that 1.5 is outside the
            // normal scale range.
            Assert.Contains("Channel 2 Scale:    1.5   [WARNING] : Scale value exceeds normal range", messages);
            string file = NewestCalibrationFile();
            Assert.Contains("CAM ID Programmed: 3", file);
            // Channel 1 was never set, so it keeps scale 1. The \n in the expected text pins the
            // file's line ending.
            Assert.Contains("Channel 1 Scale:    1\n", file);
            Assert.Contains("Offset:    0.25\n", file);

            Assert.Contains(" Command Succeeded for device on CAM ID 3.", job.Run(3, job.Item((c, l) => c.ResetAnalogCalibration(ref l))));
            Assert.Equal(new[] { 1f, 1f }, analog.CalScale);
            Assert.Equal(new[] { 0f, 0f }, analog.CalOffset);
        }

        [Fact]
        public void OldAnalogFirmwareNeedsTheOldCommand()
        {
            job.StandIn.Device(3).OldCalFormat = true;
            job.Run(3, job.Item((c, l) => c.GetCalDataCommand(ref l)), "Use Other Command");
            // A calibration file must still be written, because the constructor removed the older
            // ones and NewestCalibrationFile would throw on none. This file holds no channel
            // scales.
            Assert.DoesNotContain("Channel 1 Scale", NewestCalibrationFile());

            string messages = job.Run(3, job.Item((c, l) => c.GetOldCalDataCommand(ref l)));
            // The old command's messages go up to Channel 8, and its file uses the comma layout
            // with Offset on the following line.
            Assert.Contains("Channel 8 Scale  , 1\n", messages);
            Assert.Contains("Channel 2 Scale  , 1\n                 Offset , 0\n", NewestCalibrationFile());
        }

        [Fact]
        public void AnalogInitSendsTimeAndConfiguration()
        {
            string messages = job.Run(3, job.Item((c, l) => c.AnalogInit(ref l)));
            Assert.Contains("Set Device Time Command Sent.", messages);
            Assert.Contains("Set Configuration Command Succeeded for device on CAM ID 3.", messages);
            // Exactly one request of code 0x0002 reaches the bus during init.
            Assert.Single(job.StandIn.RequestsWithCode(0x0002));
            Assert.Contains("<inputs>2</inputs>", job.StandIn.Device(3).Configs[0]);
            Assert.Contains("<gain>1</gain>", job.StandIn.Device(3).Configs[1]);
        }

        // The person places the sensor axis up, answers the UP pop-up, turns it over at the DOWN pop-up.
        void TurnSensorAndCollect(SimDevice sensor, int up = 1)
        {
            // Counts the GET_RAWDATA requests first, so the loop below waits until the UP data has
            // been read. Turning the sensor before that read would give the UP collect the DOWN
            // reading. The sensor reads Orientation / Sensitivity on top of the vibration, +1/300
            // then -1/300 with the default 300.
            int read = job.StandIn.RequestsWithCode(SimDevice.GET_RAWDATA).Count;
            sensor.Orientation = up;
            Person.Click("Calibration UP Collect");
            while (job.StandIn.RequestsWithCode(SimDevice.GET_RAWDATA).Count == read) System.Threading.Thread.Sleep(100);
            sensor.Orientation = -up;
            // The DOWN pop-up is answered with the same title as the UP one.
            Person.Click("Calibration UP Collect");
        }

        [Fact]
        public void NonPottedHighSpeedSensorPassesWithItsTuningFactor()
        {
            SimDevice sensor = job.StandIn.Device(1);
            int start = job.Events.Count;
            // SendCommand returns while the process waits at its pop-ups. start marks the first
            // event of this run for WaitForEnd.
            job.CmdDef.SendCommand(1, job.Item((c, l) => c.HiSpeedPrePottedTest(ref l)));
            TurnSensorAndCollect(sensor);
            Person.Click("Test Passed");
            string messages = job.WaitForEnd(start, 120);
            Assert.Contains("Hi Speed Pre-Pot Test Process Succeeded on CAM ID: 1.", messages);
            Assert.Contains("Result file: 'data/hssu_CAL_Pos_DOWN_", messages);
            // The payload of the last acquisition setup begins with the sample rate as a
            // big-endian float.
            Assert.Equal(5859f, SimDevice.GetF32(job.StandIn.RequestsWithCode(SimDevice.SET_ACQUISITION).Last().Payload, 0));

            // Writes the tuning factor straight into descriptor bytes 13-16, where TuningFactor
            // reads it. With a factor other than 1 the pre-pot test fails.
            SimDevice.PutF32(sensor.MfgDescriptor, 13, 0.5f);
            Assert.Contains("ERROR - Hi Speed Pre-Pot Test Process Failed on CAM ID: 1.",
                job.Run(1, job.Item((c, l) => c.HiSpeedPrePottedTest(ref l)), "Tuning Factor != 1"));
        }

        [Fact]
        public void HighSpeedCalibrationWritesTheAcceptedTuningFactor()
        {
            SimDevice sensor = job.StandIn.Device(1);
            int start = job.Events.Count;
            job.CmdDef.SendCommand(1, job.Item((c, l) => c.HiSpeedCalibration(ref l)));
            TurnSensorAndCollect(sensor);
            Person.Click("High Speed Calibration Process PASSED.", "Yes");
            Person.Click("High Speed Calibration Process PASSED.", "Submit");
            Person.Click("Tuning Factor Set");
            Assert.Contains("High Speed Calibration Process Complete", job.WaitForEnd(start, 120));
            // Readings of +1/300 and -1/300 give a tuning factor of 300. The descriptor written
            // back keeps the hs-accel hardware target 2 and zero terminated and slow-slew bytes,
            // and the device has left the boot-loader.
            Assert.InRange(sensor.TuningFactor, 299.9f, 300.1f);
            Assert.Equal(2, sensor.HwTarget);
            Assert.False(sensor.Terminated || sensor.SlewRateSlow);
            Assert.False(sensor.Bootloader);

            // calibrated upside down: refused, the identity stays
            SimDevice.PutF32(sensor.MfgDescriptor, 13, 1f);
            start = job.Events.Count;
            job.CmdDef.SendCommand(1, job.Item((c, l) => c.HiSpeedCalibration(ref l)));
            TurnSensorAndCollect(sensor, -1);
            Person.Click("Incorrect Orientation");
            Assert.Contains("ERROR - Hi Speed Calibration Process Failed on CAM ID: 1.", job.WaitForEnd(start, 120));
            Assert.Equal(1f, sensor.TuningFactor);
        }
    }
}
