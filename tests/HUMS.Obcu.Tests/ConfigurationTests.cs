using System.Collections.Generic;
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
            OBCUDeviceConfigSelect another = new OBCUDeviceConfigSelect();
            Assert.True(another.DeviceConfigMapInit());
            Assert.Equal(names, another.GetDisplayNames());

            Assert.True(ObcuDeviceConfiguration.ReadConfig(configMap.GetFileName("Test Rig"), true));
            CommandDefinition cmdDef = new CommandDefinition(new CommandProgressReporter(null), new SelectedDeviceHandler(null));
            List<DeviceDisplayItem> devices = cmdDef.GetDevices();

            Assert.Contains(devices, d => d.id == 0xFF00 && d.ToString().Contains("OBCU Control"));
            Assert.Contains(devices, d => d.id == 1);
            Assert.Contains(devices, d => d.id == 2);
        }

        [Fact]
        public void AMapEntryWhoseFileIsMissingIsRefused()
        {
            Assert.False(ObcuDeviceConfiguration.ReadConfig("HUMS_ObcuDevConfig_Missing.xml", true));
        }
    }
}
