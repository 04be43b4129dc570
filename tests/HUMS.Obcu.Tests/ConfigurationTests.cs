/*
 * Checks how the device configuration map and the device configuration files are read: the shipped
 * map and its Test Rig entry, a missing file, an empty map, and script timing parsed the same
 * under any culture. One test rewrites the map file in place and restores it in finally. Another
 * writes a derived configuration file next to the shipped ones.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using HUMS.AppConfiguration;
using HUMS.Configuration;
using HUMS.ObcuCommand;
using HUMS.ObcuDisplayModel;
using Xunit;

namespace HUMS.Obcu.Tests
{
    public class ConfigurationTests
    {
        // W2: the shipped map lists its configuration; reading it gives the device list the window shows.
        [Fact]
        public void ChoosingTheShippedConfigurationListsItsDevices()
        {
            OBCUDeviceConfigSelect configMap = new OBCUDeviceConfigSelect();
            Assert.True(configMap.DeviceConfigMapInit());
            List<string> names = configMap.GetDisplayNames();
            Assert.Contains("Test Rig", names);
            // A second instance reads the map again and must list the same names in the same
            // order.
            OBCUDeviceConfigSelect another = new OBCUDeviceConfigSelect();
            Assert.True(another.DeviceConfigMapInit());
            Assert.Equal(names, another.GetDisplayNames());

            Assert.True(ObcuDeviceConfiguration.ReadConfig(configMap.GetFileName("Test Rig"), true));
            // Its progress reporter and device handler are built with null. Only GetDevices is
            // used, which lists the configuration just read.
            CommandDefinition cmdDef = new CommandDefinition(new CommandProgressReporter(null), new SelectedDeviceHandler(null));
            List<DeviceDisplayItem> devices = cmdDef.GetDevices();

            // The OBCU control entry has id 0xFF00, and the sensors appear at their CAM IDs 1 and
            // 2.
            Assert.Contains(devices, d => d.id == 0xFF00 && d.ToString().Contains("OBCU Control"));
            Assert.Contains(devices, d => d.id == 1);
            Assert.Contains(devices, d => d.id == 2);
        }

        [Fact]
        public void AMapEntryWhoseFileIsMissingIsRefused()
        {
            Assert.False(ObcuDeviceConfiguration.ReadConfig("HUMS_ObcuDevConfig_Missing.xml", true));
        }

        [Fact]
        public void AMapWithoutEntriesOffersNoConfiguration()
        {
            // The shipped map text is kept so that finally can write it back even when an
            // assertion fails, leaving the map intact for the other tests.
            string map = Config.ConfigPath + "HUMS_OBCUConfigMap.xml", shipped = File.ReadAllText(map);
            try
            {
                File.WriteAllText(map, "<obcucfgmap></obcucfgmap>");
                OBCUDeviceConfigSelect configMap = new OBCUDeviceConfigSelect();
                configMap.DeviceConfigMapInit();
                Assert.Empty(configMap.GetDisplayNames());
                // A name that is not in the map gives an empty string, not null.
                Assert.Equal(string.Empty, configMap.GetFileName("Test Rig"));
            }
            finally
            {
                File.WriteAllText(map, shipped);
            }
        }

        [Fact]
        public void ScriptTimingReadsTheSameOnACommaDecimalMachine()
        {
            string timed = "HUMS_ObcuDevConfig_Timed.xml";
            // The copy changes two script periods to "10" and "2H" and the first device's seconds
            // to 1.5.
            File.WriteAllText(Config.ConfigPath + timed, File.ReadAllText(Config.ConfigPath + JobRunner.ConfigName)
                .Replace("period=\"1M\" desc=\"Acquire", "period=\"10\" desc=\"Acquire").Replace("period=\"1M\" desc=\"Raw", "period=\"2H\" desc=\"Raw")
                .Replace("<cam id=\"1\" sampcode=\"5859\" secs=\"1\" />", "<cam id=\"1\" sampcode=\"5859\" secs=\"1.5\" />"));
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so culture-sensitive parsing of
            // secs="1.5" would go wrong. Only ReadConfig runs under that culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(ObcuDeviceConfiguration.ReadConfig(timed, true));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            AcquisitionScriptList scripts = ObcuDeviceConfiguration.GetAllOBCUCommandScripts();
            // "10" reads as 10 and "2H" reads as 120.
            Assert.Equal(new uint[] { 10, 120 }, scripts.Select(sc => sc.period));
            Assert.Equal(1.5f, scripts[0].devices[0].sampleSeconds);
            Assert.True(ObcuDeviceConfiguration.GetTuningParameter("writefloat", true));    // not a boolean: the default stands
        }
    }
}
