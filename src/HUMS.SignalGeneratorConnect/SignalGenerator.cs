/*
 * Drives a two-channel signal generator over a serial link by sending ASCII ":w" command strings
 * and blocking until each one is answered. Connect finds the device's port with a WMI Plug and
 * Play query, opens a SerialCommLink and hooks the static ReceiveComplete handler. Initialize and
 * the frequency setters all go through SendCommand, which shares the static gotOK and receiveEnd
 * flags with that handler. Connect must succeed before any other call.
 */
using System;
using System.Linq;
using System.Text;
using System.Management;

using HUMS.ObcuCommunication;
using System.Threading;

namespace HUMS.SignalGeneratorConnect
{
    public class SignalGenerator
    {
        const string AllOnCmd = ":w20=1, 1.\r\n";
        const string AllOffCmd = ":w20=0, 0.\r\n";

        const string chan1OnCmd = ":w20=1, 0.\r\n";
        const string chan2OnCmd  = ":w20=0, 1.\r\n";

        /// <summary>
        /// The frequency is written with "00" appended, so 1000 becomes ":w23=100000, 0.".
        /// </summary>
        static string chan1FreqCmdFormat = ":w23={0}00, 0.\r\n";
        const string chan1SineWaveCmd = ":w21=0.\r\n";
        const string chan1Volts5Cmd = ":w25=5000.\r\n";
        const string chan1DutyCycle50Cmd = ":w29=500.\r\n";
        const string chan1Offset0Cmd = ":w27=1000. \r\n";

        static string chan2FreqCmdFormat= ":w24={0}00, 0.\r\n";
        const string chan2SineWaveCmd = ":w22=0.\r\n";
        const string chan2Volts5Cmd = ":w26=5000.\r\n";
        const string chan2DutyCycle50Cmd = ":w30=500.\r\n";
        const string chan2Offset0Cmd = ":w28=1000. \r\n"; 

        const int baudRate = 115200;
        const string defaultDev1Port = "COM4";

        /// <summary>
        /// These fields are static, so every instance shares one link and one pair of reply flags.
        /// </summary>
        static SerialCommLink dev1CommLink;
        static bool gotOK=false;
        static bool receiveEnd = false;

        public bool Connect()
        {
            bool connected = false;
            //use pnp to get device port
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%PID_7523%'"))
            using (ManagementObjectCollection found = searcher.Get())
            {
                // Each matching device replaces the previous link, so the last entry with a long
                // enough caption wins and decides the returned value.
                foreach (ManagementObject queryObj in found.Cast<ManagementObject>())
                {
                    String portName = "null";

                    // The port name is the caption from index 18 onward with ')' trimmed, so a
                    // tail of "COM4)" gives "COM4".
                    if (queryObj["Caption"].ToString().Length > 18)
                    {
                        portName = queryObj["Caption"].ToString().Substring(18).Trim(new char[] { ')' });
                        try
                        {
                            // The handler is detached before closing so the old link cannot set
                            // the shared flags.
                            if (dev1CommLink != null)
                            {
                                dev1CommLink.ReceiveCompleted -= ReceiveComplete;
                                dev1CommLink.Close();
                            }
                            dev1CommLink = new SerialCommLink(portName, baudRate);
                            dev1CommLink.ReceiveCompleted += ReceiveComplete;
                            connected = true;
                        }
                        catch (Exception)
                        {
                            connected = false;
                        }
                    }
                }
            }

            return connected;
        }

        public void Disconnect()
        {
            // This needs a link from an earlier successful Connect.
            dev1CommLink.Close();
        }

        public void Initialize(bool useChannel2)
        {
            SendCommand(AllOnCmd);

            SendCommand(chan1SineWaveCmd);
            SendCommand(chan1Volts5Cmd);
            SendCommand(chan1Offset0Cmd);
            SendCommand(chan1DutyCycle50Cmd);

            // The all-on command and the channel 1 settings are sent either way; the channel 2
            // settings are sent only when asked for.
            if (useChannel2)
            {
                SendCommand(chan2SineWaveCmd);
                SendCommand(chan2Volts5Cmd);
                SendCommand(chan2Offset0Cmd);
                SendCommand(chan2DutyCycle50Cmd);
            }
        }

        public void SetChannel1Frequency(uint frequency)
        {
            SendCommand(String.Format(chan1FreqCmdFormat, frequency));
        }

        public void SetChannel2Frequency(uint frequency)
        {
            SendCommand(String.Format(chan2FreqCmdFormat, frequency));
        }

        private void SendCommand(String cmd)
        { 
            // Both flags are cleared before sending, so only a reply to this command can set them.
            gotOK = false;
            receiveEnd = false;
            dev1CommLink.Send(Encoding.ASCII.GetBytes(cmd), 5);
            // Polls every 10 ms until the handler reports a reply, then pauses a further 250 ms.
            while (receiveEnd == false)
            {
                Thread.Sleep(10);
            }
            Thread.Sleep(250);

            if (gotOK == false)
            {
                throw new ApplicationException(String.Format("Signal Generator did not acknowledge '{0}'.", cmd.Trim()));
            }
        }

        static void ReceiveComplete(object sender, ReceiveCompleteEventArgs e)
        {
            SerialCommLink p = null;
            if (sender is SerialCommLink)
            {
                p = (SerialCommLink)sender;
            }
           
            // gotOK is set only for an Ok result whose text contains ":ok"; an error result is
            // printed to the console.
            if (e.receiveResult == ReceiveResponseType.Ok)
            {
                string msg = Encoding.ASCII.GetString(e.receiveMessage);
                if (msg.Contains(":ok"))
                    gotOK = true;
                p.ClearTimer();
            }
            else
            {
                Console.Write("Device responded with error: ");
                Console.WriteLine(e.errorMessage);
            }
            
            // This is set on both paths, so SendCommand stops waiting and throws when gotOK stayed
            // false.
            receiveEnd = true;
        }
    }
}
