using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using HUMS.ObcuDisplayModel;
using HUMS.Stubs;
using Xunit;

namespace HUMS.Obcu.Tests
{
    /// <summary>L4 analysis, L5 raw data and L6 tach commands, against what the sensor holds.</summary>
    public class DataTests : IDisposable
    {
        readonly JobRunner job = new JobRunner();
        /// <summary>
        /// 1500 samples of 3·cos(i/10), a fixed signal that every read-back is compared against.
        /// </summary>
        readonly float[] values = Enumerable.Range(0, 1500).Select(i => (float)Math.Cos(i / 10.0) * 3).ToArray();

        public void Dispose()
        {
            job.Dispose();
        }

        CommandDisplayItem RawWrite(int badLine = -1)
        {
            string file = Path.GetFullPath("raw-in.txt");
            // "R" formatting round-trips each float, so the device receives the same values
            // exactly. badLine replaces that one line with "n/a".
            File.WriteAllLines(file, values.Select((v, i) => i == badLine ? "n/a" : v.ToString("R")));
            CommandDisplayItem write = job.Item((c, l) => c.SetRawDataCommand(ref l));
            // Slot 1 is the sample rate, read back as SampleRate and as the sr element. Slot 2 is
            // the input file's full path.
            write.parameterList[1].ParameterValue = 2000f;
            write.parameterList[2].ParameterValue = file;
            return write;
        }

        string WriteRaw()
        {
            return job.Run(1, RawWrite());
        }

        [Fact]
        public void WriteRawDataSendsTheFileInChunks()
        {
            Assert.Contains("Set Raw Data Command Succeeded for device on CAM ID 1.", WriteRaw());
            Assert.Equal(2, job.StandIn.RequestsWithCode(SimDevice.SET_RAWDATA).Count);
            Assert.Equal(values, job.StandIn.Device(1).Samples);
            Assert.Equal(2000f, job.StandIn.Device(1).SampleRate);

            // a line that is no number fails the upload, in the first chunk or a later one, and sends no short chunk
            Assert.Contains("Error reading", Assert.Throws<ApplicationException>(() => job.CmdDef.SendCommand(1, RawWrite(700))).Message);
            Assert.Contains("Set Raw Data Command Failed for device on CAM ID 1.", job.Run(1, RawWrite(1200)));
            Assert.Equal(3, job.StandIn.RequestsWithCode(SimDevice.SET_RAWDATA).Count);
        }

        [Fact]
        public void ReadRawDataWritesTheHeldSamplesAsTextOrBase64()
        {
            WriteRaw();
            CommandDisplayItem read = job.Item((c, l) => c.GetRawDataCommand(ref l));
            string m = job.Run(1, read);
            Assert.Contains("Get Raw Data Command Succeeded for device on CAM ID 1.", m);
            XElement raw = XDocument.Load(AcquisitionTests.ResultFile(m, "_RAW_dev1-")).Root;
            Assert.Equal("2000", (string)raw.Element("sr"));
            // As text, each sample is written with float ToString on its own line. Splitting on CR
            // and LF drops the empty entries.
            Assert.Equal(values.Select(v => v.ToString()), raw.Element("data").Value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));

            Thread.Sleep(1000);     // result files are named by the second
            // Slot 2 set to false switches the output to base64 of big-endian floats.
            read.parameterList[2].ParameterValue = false;
            m = job.Run(1, read);
            byte[] data = Convert.FromBase64String(XDocument.Load(AcquisitionTests.ResultFile(m, "_RAW_dev1-")).Root.Element("data").Value);
            Assert.Equal(values, Enumerable.Range(0, data.Length / 4).Select(i => SimDevice.GetF32(data, i * 4)));
            Assert.Equal(4, job.StandIn.RequestsWithCode(SimDevice.GET_RAWDATA).Count);    // two packets per read
        }

        [Fact]
        public void AnalysisOfTheHeldSamplesStatusAndResultsOnceAndContinuous()
        {
            CommandDisplayItem analyse = job.Item((c, l) => c.AnalysisCommand(ref l)), status = job.Item((c, l) => c.GetAnalysisStatusCommand(ref l));
            Assert.Contains("Perform Analysis Command Sent.", job.Run(1, analyse));
            string m = job.Run(1, status);
            Assert.Contains("Analysis failed with Error: '1'.", m);     // nothing acquired yet
            Assert.Contains("Get Analysis Status Command Failed for device on CAM ID 1.", m);

            WriteRaw();
            job.Run(1, analyse);
            CommandDisplayItem results = job.Item((c, l) => c.GetAnalysisDataCommand(ref l));
            Assert.Contains("Get Analysis Data Command Succeeded for device on CAM ID 1.", job.Run(1, results));    // asked again until complete
            SimDevice dev = job.StandIn.Device(1);
            XElement ci = XDocument.Load(AcquisitionTests.Newest("*_CI_ch1-*.xml")).Root;
            // The RMS in the CI file is the device's value as written by ToString.
            Assert.Equal(dev.Analysis["RMS"].ToString(), (string)ci.Descendants("comp").First(c => (string)c.Attribute("code") == "RMS").Element("ci").Attribute("v"));
            m = job.Run(1, status);
            Assert.Contains("Analysis is Complete.", m);
            Assert.Contains("Get Analysis Status Command Succeeded for device on CAM ID 1.", m);

            Thread.Sleep(1000);
            // Slot 1 set to true makes the results command repeat until it is aborted. The loop
            // polls up to 100 times every 100 ms for the third pass before aborting.
            results.parameterList[1].ParameterValue = true;
            int start = job.Events.Count;
            job.CmdDef.SendCommand(1, results);
            for (int i = 0; i < 100 && !job.Messages(start).Contains("Pass Count: 3"); i++)
                Thread.Sleep(100);
            job.CmdDef.AbortCommand();
            m = job.WaitForEnd(start);
            Assert.Contains("Command processing aborted by user.", m);
            ci = XDocument.Load(AcquisitionTests.Newest("*_CI_ch1-*.xml")).Root;
            // The passes before the abort left at least two humsci elements in the newest CI file.
            Assert.True(ci.Elements("humsci").Count() >= 2);
        }

        [Fact]
        public void WrittenTachDataIsReadBackAsText()
        {
            CommandDisplayItem read = job.Item((c, l) => c.GetTachDataCommand(ref l));
            read.parameterList[1].ParameterValue = true;
            Assert.Contains("The Tachometer Data is not valid.", job.Run(2, read));     // nothing measured yet

            // 1100 crossings at 0.05, 0.10, and so on up to 55.
            float[] zc = Enumerable.Range(1, 1100).Select(i => i * 0.05f).ToArray();
            string file = Path.GetFullPath("tach-in.txt");
            // Four header lines come before the crossings. The last of them, 1100, matches the
            // crossing count read back as zcount.
            File.WriteAllLines(file, new[] { "0", "1300", "5859", "1100" }.Concat(zc.Select(v => v.ToString("R"))));
            CommandDisplayItem write = job.Item((c, l) => c.SetTachDataCommand(ref l));
            write.parameterList[1].ParameterValue = file;
            string m = job.Run(2, write);
            Assert.Contains("Set Tach Meta-Data Command Sent.", m);
            Assert.Contains("Set Tach Zero-Crossing Data Command Sent.", m);
            // Both the meta-data command and the zero-crossing command were sent, and the device
            // holds every value in order.
            Assert.Equal(zc, job.StandIn.Device(2).Crossings);

            Thread.Sleep(1000);     // result files are named by the second
            // DefaultThreadCurrentCulture reaches threads that have not set their own culture,
            // which the test thread's culture alone would not. Setting it to null in finally
            // restores the default.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");     // written the same on a comma-decimal machine
            try
            {
                m = job.Run(2, read);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
            Assert.Contains("Get Tach Zero-Crossing Data Command Succeeded for device on CAM ID 2.", m);
            XElement data = XDocument.Load(AcquisitionTests.ResultFile(m, "_TACH_dev2-")).Root.Element("data");
            Assert.Equal(1200, double.Parse((string)data.Element("meta").Attribute("rpm")), 0);
            Assert.Equal("1100", (string)data.Element("meta").Attribute("zcount"));
            // The zc text lines must equal the values' own ToString in the test's culture, one
            // value per line.
            Assert.Equal(zc.Select(v => v.ToString()), data.Element("zc").Value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void SetupTachTriggerWaitsForAZeroCrossing()
        {
            string m = job.Run(2, job.Item((c, l) => c.SetupTachTriggerCommand(ref l)));
            // One run covers the setup, the wait for the trigger and the read of the trigger.
            Assert.Contains("Setup Tach to Trigger on ZC Command Succeeded for device on CAM ID 2.", m);
            Assert.Contains("Tach Trigger Received.", m);
            Assert.Contains("Get Tach Trigger Command Succeeded for device on CAM ID 2.", m);
        }
    }
}
