using System;
using HUMS.ObcuCommand;
using HUMS.ObcuDisplayModel;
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

        [Fact]
        public void PingDeviceIsEchoedByAConfiguredSensor()
        {
            CommandDisplayItem ping = job.Item((c, l) => c.PingCommand(ref l));
            string messages = job.Run(1, ping);
            Assert.Contains("Ping Command Succeeded for device on CAM ID 1.", messages);
            Assert.Equal(CommandProgressType.CommandComplete, job.Events[job.Events.Count - 1].progressResult);
        }
    }
}
