// Stand-in for the OBCU and its sensors (hardware that cannot be had here), not product code.
// It owns a pseudo-terminal and answers the RS422 protocol there: the OBCU at CAM ID 0xFF00 and one
// simulated sensor per cam of a device configuration file, each keeping its own state. Every reply is
// computed from the request and that state; a broadcast (0xFFFF) is acted on and never answered.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace HUMS.Stubs
{
    /// <summary>A request frame as the host sent it.</summary>
    public class Request
    {
        public ushort Source;
        public ushort Destination;
        public ushort Code;
        public byte[] Payload;
    }

    /// <summary>A device's answer: the status word and the payload.</summary>
    public class Reply
    {
        public ushort Status;
        public byte[] Payload;

        public static Reply Ok(byte[] payload = null) { return new Reply { Status = 0x0000, Payload = payload }; }
        public static Reply Busy(byte[] payload = null) { return new Reply { Status = 0x0001, Payload = payload }; }
        public static Reply Failed() { return new Reply { Status = 0xFFFF }; }
    }

    /// <summary>Marks a SimDevice method as the handler of the command codes given.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class HandlesAttribute : Attribute
    {
        public ushort[] Codes;
        public HandlesAttribute(params ushort[] codes) { Codes = codes; }
    }

    public partial class ObcuStandIn : IDisposable
    {
        public const ushort ObcuCamId = 0xFF00;
        public const ushort Broadcast = 0xFFFF;
        const ushort HostAddress = 0xF000;

        static readonly Dictionary<ushort, MethodInfo> handlers = new Dictionary<ushort, MethodInfo>();

        readonly PseudoTerminal pty = new PseudoTerminal();
        readonly Thread worker;
        volatile bool running = true;

        /// <summary>Every device on the bus, the OBCU first.</summary>
        public readonly List<SimDevice> Devices = new List<SimDevice>();

        /// <summary>Every request received, in order.</summary>
        public readonly List<Request> Requests = new List<Request>();

        static ObcuStandIn()
        {
            foreach (MethodInfo m in typeof(SimDevice).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (HandlesAttribute h in m.GetCustomAttributes(typeof(HandlesAttribute), false))
                {
                    foreach (ushort code in h.Codes)
                        handlers[code] = m;
                }
            }
        }

        /// <summary>Builds the OBCU and one sensor per cam of the device configuration file, then starts answering.</summary>
        public ObcuStandIn(string deviceConfigFile)
        {
            Devices.Add(new SimDevice(this, ObcuCamId, "obcu", "OBCU Control"));
            XmlDocument doc = new XmlDocument();
            doc.Load(deviceConfigFile);
            foreach (XmlElement cam in doc.SelectNodes("//obcu/cams/cam"))
            {
                Devices.Add(new SimDevice(this, ushort.Parse(cam.GetAttribute("id")), cam.GetAttribute("type"), cam.GetAttribute("desc")));
            }
            worker = new Thread(Run) { IsBackground = true, Name = "ObcuStandIn" };
            worker.Start();
        }

        /// <summary>The port name the host opens (the pty's slave side).</summary>
        public string PortName { get { return pty.SlaveName; } }

        /// <summary>The attached device now answering at this CAM ID, or null.</summary>
        public SimDevice Device(ushort camId)
        {
            lock (Devices)
            {
                return Devices.Find(d => d.Attached && d.CamId == camId);
            }
        }

        public List<Request> RequestsWithCode(ushort code)
        {
            lock (Requests)
            {
                return Requests.FindAll(r => r.Code == code);
            }
        }

        void Run()
        {
            byte[] chunk = new byte[8192];
            List<byte> rx = new List<byte>();
            while (running)
            {
                int n = pty.Read(chunk);
                for (int i = 0; i < n; i++) rx.Add(chunk[i]);
                while (true)
                {
                    // resynchronise on the sync bytes
                    while (rx.Count >= 2 && (rx[0] != 0xA5 || rx[1] != 0x5A)) rx.RemoveAt(0);
                    if (rx.Count < 4) break;
                    int len = (rx[2] << 8) | rx[3];
                    if (len < 14) { rx.RemoveAt(0); continue; }
                    if (rx.Count < len) break;
                    byte[] frame = rx.GetRange(0, len).ToArray();
                    rx.RemoveRange(0, len);
                    if (Crc(frame, len - 2) != ((frame[len - 2] << 8) | frame[len - 1])) continue;
                    Dispatch(frame);
                }
            }
        }

        void Dispatch(byte[] frame)
        {
            Request req = new Request
            {
                Source = (ushort)((frame[6] << 8) | frame[7]),
                Destination = (ushort)((frame[8] << 8) | frame[9]),
                Code = (ushort)((frame[10] << 8) | frame[11]),
                Payload = new byte[frame.Length - 14]
            };
            Array.Copy(frame, 12, req.Payload, 0, req.Payload.Length);
            lock (Requests) Requests.Add(req);

            List<SimDevice> targets;
            lock (Devices)
            {
                targets = Devices.FindAll(d => d.Attached && (req.Destination == Broadcast || d.CamId == req.Destination || d.AcceptsAnyAddress(req.Code)));
            }
            foreach (SimDevice dev in targets)
            {
                if (dev.IgnoreRequests > 0)
                {
                    dev.IgnoreRequests--;
                    continue;
                }
                Reply reply;
                MethodInfo handler;
                if (handlers.TryGetValue(req.Code, out handler))
                    reply = (Reply)handler.Invoke(dev, new object[] { req });
                else
                    reply = Reply.Failed();
                if (req.Destination == Broadcast || reply == null)
                    continue;
                pty.Write(Frame(dev.ReplyAddress, reply.Status, reply.Payload));
                break;  // one reply per request
            }
        }

        /// <summary>A reply frame: same layout as a request, addressed to the host, status in place of the code.</summary>
        public static byte[] Frame(ushort source, ushort status, byte[] payload)
        {
            int dataLen = payload == null ? 0 : payload.Length;
            byte[] f = new byte[14 + dataLen];
            f[0] = 0xA5; f[1] = 0x5A;
            f[2] = (byte)(f.Length >> 8); f[3] = (byte)f.Length;
            f[4] = 0x0C; f[5] = 0x01;
            f[6] = (byte)(source >> 8); f[7] = (byte)source;
            f[8] = (byte)(HostAddress >> 8); f[9] = (byte)(HostAddress & 0xFF);
            f[10] = (byte)(status >> 8); f[11] = (byte)status;
            if (dataLen > 0) Array.Copy(payload, 0, f, 12, dataLen);
            ushort crc = Crc(f, f.Length - 2);
            f[f.Length - 2] = (byte)(crc >> 8); f[f.Length - 1] = (byte)crc;
            return f;
        }

        /// <summary>CRC-16, polynomial 0x1021, seed 0, MSB first.</summary>
        public static ushort Crc(byte[] data, int count)
        {
            ushort crc = 0;
            for (int i = 0; i < count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int b = 0; b < 8; b++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        public void Dispose()
        {
            running = false;
            worker.Join(1000);
            pty.Dispose();
        }
    }
}
