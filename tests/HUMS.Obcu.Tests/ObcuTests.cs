/*
 * Exercises the commands that act on the OBCU itself, sent to 0xFF00 and reported as CAM ID OBCU,
 * along with the sensor ID probe and the continuous ping. The identity and serial number tests
 * write the stored configuration files and restore the rig values in finally blocks, because the
 * script tests look for result files prefixed site_rig_. Jobs that keep running, or that report
 * completion before their sequence ends, are started with SendCommand and followed by polling the
 * progress messages with WaitFor instead of Run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using HUMS.AppConfiguration;
using HUMS.Configuration;
using HUMS.ObcuCommand;
using HUMS.ObcuDisplayModel;
using HUMS.Stubs;
using Xunit;

namespace HUMS.Obcu.Tests
{
    /// <summary>L18 OBCU commands: identity, serial number, location name, scripts, sensor ID probe, continuous ping.</summary>
    public class ObcuTests : IDisposable
    {
        readonly JobRunner job = new JobRunner();

        public void Dispose()
        {
            job.Dispose();
        }

        /// <summary>
        /// Polls the messages from index start every 100 milliseconds until they contain the text,
        /// then returns every message from the first one, not only those after start; past the
        /// limit it throws with the whole log.
        /// </summary>
        string WaitFor(string text, int seconds = 60, int start = 0)
        {
            DateTime limit = DateTime.Now.AddSeconds(seconds);
            while (!job.Messages(start).Contains(text))
            {
                if (DateTime.Now > limit) throw new TimeoutException(text + " not seen: " + job.Messages());
                Thread.Sleep(100);
            }
            return job.Messages();
        }

        [Fact]
        public void ObcuIdentityAndLocationNameAreStoredAndNameTheResultFiles()
        {
            try
            {
                CommandDisplayItem item = job.Item((c, l) => c.SetOBCUIdentCommand(ref l));
                // The builder starts the site at Site, the value the identity is restored to at
                // the end.
                Assert.Equal("Site", item.parameterList[1].ParameterValue);
                item.parameterList[1].ParameterValue = "Fleet A";
                item.parameterList[2].ParameterValue = "Tail 7";
                Assert.Contains("Set OBCU Identity Command Completed for device on CAM ID OBCU.", job.Run(0xFF00, item));
                Assert.Contains("site=\"Fleet A\" location=\"Tail 7\"", File.ReadAllText(ObcuIdentityConfiguration.FileName));
                // The result file name is built from the identity: Fleet A and Tail 7 become
                // fleeta_tail7, in lower case with the spaces removed.
                Assert.Contains("Result file: 'data/fleeta_tail7_RAW_dev1-", job.Run(1, job.Item((c, l) => c.GetRawDataCommand(ref l))));

                // The ampersand checks that the fleet name reaches the result file's XML and reads
                // back unchanged.
                item.parameterList[1].ParameterValue = "Fleet & Co";
                job.Run(0xFF00, item);
                string m = job.Run(1, job.Item((c, l) => c.GetRawDataCommand(ref l)));
                Assert.Equal("Fleet & Co", (string)XDocument.Load(AcquisitionTests.ResultFile(m, "_RAW_dev1-")).Root.Element("ident").Element("fleet"));

                // A null location makes the identity command report failure.
                item.parameterList[2].ParameterValue = null;
                Assert.Contains("Set OBCU Identity Command Failed for device on CAM ID OBCU.", job.Run(0xFF00, item));

                // The identity can also be set directly; both getters and the stored file then
                // reflect it.
                job.CmdDef.SetLocationName("Fleet B", "Tail 9");
                string site = null, location = null;
                job.CmdDef.GetLocationName(ref site, ref location);
                Assert.Equal("Fleet B/Tail 9", site + "/" + location);
                Assert.Equal("Fleet B : Tail 9", job.CmdDef.GetLocationDisplayName());
                Assert.Contains("location=\"Tail 9\"", File.ReadAllText(ObcuIdentityConfiguration.FileName));
            }
            finally
            {
                // Restores the rig identity even if an assertion failed, so later tests find files
                // named site_rig_.
                job.CmdDef.SetLocationName("Site", "Rig");
            }
        }

        [Fact]
        public void ObcuSerialNumberIsStored()
        {
            CommandDisplayItem item = job.Item((c, l) => c.SetSerialNumberCommand(ref l));
            try
            {
                item.parameterList[1].ParameterValue = "SN-4711";
                Assert.Contains("Set OBCU Serial Number Command Completed for device on CAM ID OBCU.", job.Run(0xFF00, item));
                Assert.Contains("serialNumber=\"SN-4711\"", File.ReadAllText(ObcuSerialNumberConfiguration.FileName));
            }
            finally
            {
                // Puts the rig serial number back with the same command, even when the assertions
                // above fail.
                item.parameterList[1].ParameterValue = "0001";
                job.Run(0xFF00, item);
            }
        }

        [Fact]
        public void ProbeSensorIdTriesEveryCamIdInTurn()
        {
            CommandDisplayItem probe = job.Item((c, l) => c.SensorIdProbeCommand(ref l));
            // With parameter 2 set, the probe pings CAM ID 0, where nothing answers, then CAM ID
            // 1, and the messages end at that first success.
            probe.parameterList[2].ParameterValue = true;
            string messages = job.Run(0, probe);
            Assert.Contains("Ping Command Timed Out for device on CAM ID 0.", messages);
            Assert.EndsWith("Ping Command Succeeded for device on CAM ID 1.", messages.TrimEnd());
            // Exactly two pings went out, first to 0 and then to 1, so the probe stops at the
            // first device that answers.
            Assert.Equal(new ushort[] { 0, 1 }, job.StandIn.RequestsWithCode(SimDevice.PING).Select(r => r.Destination));
        }

        [Fact]
        public void ContinuousDevicePingRunsUntilAborted()
        {
            // Sent without Run because this job never ends by itself; Pass Count: 2 shows it has
            // gone round twice.
            job.CmdDef.SendCommand(0, job.Item((c, l) => c.ContinuousPingCommand(ref l)));
            WaitFor("Pass Count: 2");
            job.CmdDef.AbortCommand();
            string messages = WaitFor("Command processing aborted by user.");
            // Each pass pinged the three sensors and the OBCU.
            foreach (ushort id in new ushort[] { 1, 2, 3, 0xFF00 })
                Assert.Contains(string.Format("Ping Command Succeeded for device on CAM ID {0}.", id), messages);
            // Counting the pings now and again after 1.5 seconds shows that the aborted worker
            // sends no more.
            int sent = job.StandIn.RequestsWithCode(SimDevice.PING).Count;
            Thread.Sleep(1500);
            Assert.Equal(sent, job.StandIn.RequestsWithCode(SimDevice.PING).Count);
        }

        [Fact]
        public void ObcuScriptsRunOnceAndLeaveTheirFiles()
        {
            // Set one second back so that files written in the same second as the send still count
            // as new.
            DateTime start = DateTime.Now.AddSeconds(-1);
            job.CmdDef.SendCommand(0xFF00, job.Item((c, l) => c.ForceRunOBCUScriptsCommand(ref l)));
            // Waits for the command name whatever its outcome; the next assertion requires the
            // completed form.
            string messages = WaitFor("Run Command Scripts Command", 120);
            Assert.Contains("Run Command Scripts Command Completed for device on CAM ID OBCU.", messages);
            Assert.Contains("Get Analysis Data Command Succeeded for device on CAM ID 2.", messages);
            // Only files with the rig identity prefix written since start count, so results left
            // by earlier runs are ignored.
            string[] files = new DirectoryInfo(Config.DataFilePath).GetFiles("site_rig_*").Where(f => f.LastWriteTime >= start).Select(f => f.Name).ToArray();
            Assert.Contains(files, f => f.StartsWith("site_rig_RAW_dev1-"));
            Assert.Contains(files, f => f.StartsWith("site_rig_CI_ch1-"));
            Assert.Contains(files, f => f.StartsWith("site_rig_EVNT_dev2-"));
            // The raw file records the sample rate 5859, the sampcode held in the rig
            // configuration.
            Assert.Contains("<sr>5859</sr>", File.ReadAllText(Path.Combine(Config.DataFilePath, files.First(f => f.Contains("_RAW_dev1-")))));
        }

        [Fact]
        public void AScriptRateNotValidForAHighSpeedSensorIsRefused()
        {
            string badRate = "HUMS_ObcuDevConfig_BadRate.xml";
            // Loads a copy of the rig configuration with sampcode 5859 changed to 5000, a rate the
            // script must refuse for the sensor on CAM ID 1.
            File.WriteAllText(Config.ConfigPath + badRate, File.ReadAllText(Config.ConfigPath + JobRunner.ConfigName).Replace("sampcode=\"5859\"", "sampcode=\"5000\""));
            Assert.True(ObcuDeviceConfiguration.ReadConfig(badRate, true));
            // Remembers the log length so that only the lines written by this run are searched.
            int logged = File.ReadAllText("log/OBCU_SIM.log").Length;
            job.CmdDef.SendCommand(0xFF00, job.Item((c, l) => c.ForceRunOBCUScriptsCommand(ref l)));
            WaitFor("Run Command Scripts Command", 120);
            // The script is refused before any acquisition is set up.
            Assert.Empty(job.StandIn.RequestsWithCode(SimDevice.SET_ACQUISITION));
            Assert.Contains("Sample Rate '5000' is invalid for Device on CAM ID '1'.", File.ReadAllText("log/OBCU_SIM.log").Substring(logged));
        }

        /// <summary>
        /// Starts a scripted run, waits for its first completed pass after start, checks the mode
        /// it names and counts the DO_ACQUISITION requests so far, which is what it returns. All
        /// raw data must have come from one device. It then resends the same item with parameter 1
        /// cleared to stop the run and waits for the stop message.
        /// </summary>
        int RunScriptsUntilStopped(Action<CommandDefinition, CommandDisplayList> builder, string mode)
        {
            CommandDisplayItem item = job.Item(builder);
            int start = job.Events.Count;
            job.CmdDef.SendCommand(0xFF00, item);
            WaitFor("Run Command Scripts Command Completed for device on CAM ID OBCU.", 120, start);
            Assert.Contains("Starting Command Scripts - " + mode, job.Messages());
            int acquisitions = job.StandIn.RequestsWithCode(SimDevice.DO_ACQUISITION).Count;
            // Every GET_RAWDATA request so far went to a single destination.
            Assert.Single(job.StandIn.RequestsWithCode(SimDevice.GET_RAWDATA).Select(r => r.Destination).Distinct());
            // Setting parameter 1 to 0u and sending the item again stops the running scripts.
            item.parameterList[1].ParameterValue = 0u;
            job.CmdDef.SendCommand(0xFF00, item);
            WaitFor("Wait for the last script to complete.", 60, start);
            return acquisitions;
        }

        [Fact]
        public void ObcuScriptsRunContinuouslyUntilStopped()
        {
            int acquisitions = RunScriptsUntilStopped((c, l) => c.ForceRunOBCUScriptsContCommand(ref l), "Continuous Mode");
            // started again while the stopped worker pauses: that one ends, only the new one runs
            Assert.Equal(2 * acquisitions, RunScriptsUntilStopped((c, l) => c.ForceRunOBCUScriptsContCommand(ref l), "Continuous Mode"));
            // Six seconds with no new DO_ACQUISITION requests shows that neither worker keeps
            // acquiring after being stopped.
            Thread.Sleep(6000);
            Assert.Equal(2 * acquisitions, job.StandIn.RequestsWithCode(SimDevice.DO_ACQUISITION).Count);
        }

        [Fact]
        public void AContinuousScriptCommandWithoutItsRunFlagFails()
        {
            foreach (Action<CommandDefinition, CommandDisplayList> builder in new Action<CommandDefinition, CommandDisplayList>[] { (c, l) => c.ForceRunOBCUScriptsContCommand(ref l), (c, l) => c.ForceRunOBCUScriptsTimedCommand(ref l) })
            {
                CommandDisplayItem item = job.Item(builder);
                // Without parameter 1, both the continuous and the timed command report failure
                // instead of starting.
                item.parameterList[1].ParameterValue = null;
                Assert.Contains("Run Command Scripts Command Failed for device on CAM ID OBCU.", job.Run(0xFF00, item));
            }
        }

        [Fact]
        public void ObcuScriptsRunAtTheirTimingUntilStopped()
        {
            // Timed mode announces itself as Timed Continuous Mode when it starts.
            RunScriptsUntilStopped((c, l) => c.ForceRunOBCUScriptsTimedCommand(ref l), "Timed Continuous Mode");
            // Splitting gives one piece more than the number of matches, so three pieces mean the
            // completion text appears exactly twice in the job's messages.
            Assert.Equal(3, job.Messages().Split(new[] { "Run Command Scripts Command Completed" }, StringSplitOptions.None).Length);
        }
    }
}
