using System;
using System.Collections.Generic;
using System.Threading;
using HUMS.Configuration;
using HUMS.ObcuCommand;
using HUMS.ObcuCommunication;
using HUMS.ObcuDisplayModel;
using HUMS.Stubs;

namespace HUMS.Obcu.Tests
{
    /// <summary>
    /// Runs a job the way the window does: the shipped configuration chosen, a CommandDefinition with a
    /// progress reporter and a selected-device handler, the device stand-in's port set as the COM port,
    /// SendCommand, then the progress events read until the window would return to ready.
    /// </summary>
    public class JobRunner : IDisposable
    {
        public const string ConfigName = "HUMS_ObcuDevConfig_TestRig.xml";

        public readonly ObcuStandIn StandIn;
        public readonly CommandDefinition CmdDef;
        public readonly List<CommandProgressEventArgs> Events = new List<CommandProgressEventArgs>();
        public readonly List<int> SelectedIndexes = new List<int>();
        readonly AutoResetEvent progressed = new AutoResetEvent(false);

        public JobRunner()
        {
            // Fails at once if the shipped configuration cannot be read, rather than in each test.
            if (!ObcuDeviceConfiguration.ReadConfig(ConfigName, true))
                throw new InvalidOperationException("shipped configuration not readable");
            StandIn = new ObcuStandIn(HUMS.AppConfiguration.Config.ConfigPath + ConfigName);
            CmdDef = new CommandDefinition(new CommandProgressReporter(OnProgress), new SelectedDeviceHandler(OnSelect));
            CmdDef.SetComPort(StandIn.PortName);
        }

        void OnProgress(object sender, CommandProgressEventArgs e)
        {
            // Progress events arrive on the command worker's thread. Every read of Events takes
            // the same lock.
            lock (Events) Events.Add(e);
            // Wakes WaitForEnd so it does not sleep out its full 100 ms.
            progressed.Set();
        }

        void OnSelect(object sender, SelectDeviceEventArgs e)
        {
            lock (SelectedIndexes) SelectedIndexes.Add(e.indexToSet);
        }

        /// <summary>The command item as its builder makes it.</summary>
        public CommandDisplayItem Item(Action<CommandDefinition, CommandDisplayList> builder)
        {
            CommandDisplayList list = new CommandDisplayList();
            builder(CmdDef, list);
            return list[0];
        }

        /// <summary>Whether the window, seeing this event, returns to ready (Send enabled).</summary>
        public static bool EndsSequence(CommandProgressEventArgs e)
        {
            // Failed or Complete ends the sequence only on its last command. Terminated and
            // Aborted always end it.
            return ((e.progressResult == CommandProgressType.CommandFailed || e.progressResult == CommandProgressType.CommandComplete) && e.LastCommand)
                || e.progressResult == CommandProgressType.CommandTerminated
                || e.progressResult == CommandProgressType.CommandAborted;
        }

        /// <summary>
        /// Sends the command, answers the pop-ups named (by caption, in order) as a person would, and waits until
        /// the sequence ends; returns the messages it reported.
        /// </summary>
        public string Run(ushort devId, CommandDisplayItem item, params string[] popups)
        {
            int start;
            // The start index is taken before sending, so no event of this run falls before it.
            lock (Events) start = Events.Count;
            CmdDef.SendCommand(devId, item);
            foreach (string caption in popups) Person.Click(caption);
            return WaitForEnd(start);
        }

        public string WaitForEnd(int start, int timeoutSeconds = 60)
        {
            DateTime limit = DateTime.Now.AddSeconds(timeoutSeconds);
            while (DateTime.Now < limit)
            {
                lock (Events)
                {
                    // Only events from start on are searched, so an end left by an earlier run
                    // does not count.
                    if (Events.FindIndex(start, e => EndsSequence(e)) >= 0)
                    {
                        Thread.Sleep(200);  // the worker frees the port after its last report
                        return Messages(start);
                    }
                }
                // Waits at most 100 ms, then checks again, so the time limit still applies with no
                // events arriving.
                progressed.WaitOne(100);
            }
            // The timeout message carries the messages so far, to show where the sequence stopped.
            throw new TimeoutException("sequence did not end: " + Messages(start));
        }

        public string Messages(int start = 0)
        {
            lock (Events)
            {
                List<string> all = new List<string>();
                for (int i = start; i < Events.Count; i++) all.Add(Events[i].Message);
                return string.Join("\n", all);
            }
        }

        public void Dispose()
        {
            CmdDef.AbortCommand();
            SerialPortCache.FreeSerialPort(StandIn.PortName);
            StandIn.Dispose();
        }
    }
}
