using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using HUMS.ObcuDisplayModel;
using HUMS.Stubs;
using Xunit;

namespace HUMS.Obcu.Tests
{
    /// <summary>L3 acquisition commands (and the tach data a flag-based acquisition leaves), as a caller of CommandDefinition runs them.</summary>
    public class AcquisitionTests : IDisposable
    {
        readonly JobRunner job = new JobRunner();

        public void Dispose()
        {
            job.Dispose();
        }

        /// <summary>The newest result file of this kind under datafilepath.</summary>
        public static string Newest(string pattern)
        {
            return new DirectoryInfo(HUMS.AppConfiguration.Config.DataFilePath).GetFiles(pattern).OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
        }

        /// <summary>The file a result processor reported.</summary>
        public static string ResultFile(string messages, string kind)
        {
            return messages.Split('\n').Last(l => l.Contains(kind)).Split('\'')[1];
        }

        CommandDisplayItem Acquisition(Action<CommandDefinition, CommandDisplayList> builder, float rate, float seconds, float third = 0f)
        {
            CommandDisplayItem item = job.Item(builder);
            item.parameterList[1].ParameterValue = rate;
            item.parameterList[2].ParameterValue = seconds;
            if (item.parameterList.Count > 2)
                item.parameterList[3].ParameterValue = third;
            return item;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HighSpeedOrTriaxAcquisitionIsPolledToCompleteAndTheStatusFollowsIt(bool triax)
        {
            CommandDisplayItem status = job.Item((c, l) => c.GetAcquisitionStatusCommand(ref l));
            Assert.Contains("No Acquisition active.", job.Run(1, status));

            string m = job.Run(1, Acquisition(triax ? (Action<CommandDefinition, CommandDisplayList>)((c, l) => c.TriaxAcquisitionCommand(ref l))
                : (c, l) => c.HighSpeedAcquisitionCommand(ref l), 5859f, 0.5f));
            Assert.Contains("Set Device Time Command Sent.", m);
            Assert.Contains("Set Configuration Command Succeeded for device on CAM ID 1.", m);
            Assert.Contains("Setup Acquisition Command Succeeded for device on CAM ID 1.", m);
            Assert.Contains("Perform Acquisition Command Sent.", m);
            Assert.True(m.IndexOf("Acquisition is active.") < m.IndexOf("Acquisition is complete."), m);
            SimDevice dev = job.StandIn.Device(1);
            Assert.Equal(new[] { "<asmcnfg fg=\"1\"><axis>1</axis></asmcnfg>", "<acqcfg fg=\"1\"><gain>1</gain></acqcfg>" }, dev.Configs);
            Assert.Equal(2929, dev.Samples.Length);
            Assert.Contains("Acquired 2929 samples at 5859 per second", File.ReadAllText(ResultFile(m, "_EVNT_dev1-")));

            m = job.Run(1, status);
            Assert.Contains("Acquisition is complete.", m);
            Assert.Contains("Get Acquisition Status Command Succeeded for device on CAM ID 1.", m);
        }

        static void AssertAnalysis(SimDevice dev, string ciFile)
        {
            XElement data = XDocument.Load(ciFile).Root.Element("humsci").Element("data");
            Assert.Equal(dev.Analysis.Keys.OrderBy(k => k), data.Elements("comp").Select(c => (string)c.Attribute("code")).OrderBy(k => k));
            foreach (XElement comp in data.Elements("comp"))
                Assert.Equal(dev.Analysis[(string)comp.Attribute("code")].ToString(), (string)comp.Element("ci").Attribute("v"));
        }

        [Fact]
        public void FullAcquisitionAndAnalysisWritesTheAnalysisOfTheSamples()
        {
            string m = job.Run(1, Acquisition((c, l) => c.FullAcquisitionCommand(ref l), 5859f, 0.5f, 0f));
            Assert.Contains("Acquisition is complete.", m);
            Assert.Contains("Perform Analysis Command Sent.", m);
            Assert.Contains("Analysis is Complete.", m);
            Assert.Contains("Get Analysis Data Command Succeeded for device on CAM ID 1.", m);
            SimDevice dev = job.StandIn.Device(1);
            Assert.Equal(20f, dev.Analysis["FREQ"], 0);
            Assert.Equal(Math.Sqrt(2), dev.Analysis["RMS"], 2);
            AssertAnalysis(dev, Newest("*_CI_ch1-*.xml"));
        }

        [Fact]
        public void FlagBasedAcquisitionAndTachDataOfTheTachSensor()
        {
            string m = job.Run(2, Acquisition((c, l) => c.DualTachAcquisitionCommand(ref l), 5859f, 1f, 1f));
            Assert.Contains("Acquisition is complete.", m);
            Assert.Contains("Analysis is Complete.", m);
            SimDevice tach = job.StandIn.Device(2);
            Assert.Equal("<acqcfg fg=\"1\"><ppr>1</ppr></acqcfg>", tach.Configs[1]);
            AssertAnalysis(tach, Newest("*_CI_ch1-*.xml"));

            // Flag Based Tach Data, written as base64 of the big-endian zero crossings
            CommandDisplayItem tachData = job.Item((c, l) => c.DualTachGetTachDataCommand(ref l));
            tachData.parameterList[2].ParameterValue = 1f;
            m = job.Run(2, tachData);
            Assert.Contains("Get Tach Zero-Crossing Data Command Succeeded for device on CAM ID 2.", m);
            XElement data = XDocument.Load(ResultFile(m, "_TACH_dev2-")).Root.Element("data");
            Assert.Equal(1200, double.Parse((string)data.Element("meta").Attribute("rpm")), 0);
            Assert.Equal(tach.Crossings.Count.ToString(), (string)data.Element("meta").Attribute("zcount"));
            byte[] zc = Convert.FromBase64String(data.Element("zc").Value.Trim());
            Assert.Equal(tach.Crossings, Enumerable.Range(0, zc.Length / 4).Select(i => SimDevice.GetF32(zc, i * 4)));
        }
    }
}
