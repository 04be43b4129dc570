// Stand-in for a device's clock, bus speed and configuration store (hardware that cannot be had here),
// not product code: it keeps the time, speed code and configurations the host sends, and gives them back.
using System;
using System.Text;

namespace HUMS.Stubs
{
    public partial class SimDevice
    {
        public const ushort SET_TIME = 0x0002, SET_CONFIG = 0x0005, GET_CONFIG = 0x0017, CHANGE_SPEED = 0x001D,
            SET_MP_CONFIG = 0x001E;

        /// <summary>The device clock is UTC now plus this offset (until set: counting from 2000-01-01 at power-up).</summary>
        public TimeSpan ClockOffset = new DateTime(2000, 1, 1) - DateTime.UtcNow;
        /// <summary>The bus speed code last broadcast (0 = 500K, 1 = 1M).</summary>
        public int SpeedCode;
        /// <summary>The configurations loaded: [0] assembly, [1] device (acquisition).</summary>
        public string[] Configs = { string.Empty, string.Empty };
        readonly StringBuilder mpConfig = new StringBuilder();

        public DateTime Clock { get { return DateTime.UtcNow + ClockOffset; } }

        [Handles(SET_TIME)]
        Reply SetTime(Request req)
        {
            byte[] p = req.Payload;
            ClockOffset = new DateTime(GetU16(p, 0), p[2], p[3], p[4], p[5], p[6]) - DateTime.UtcNow;
            Record('i', 1, "Time set");
            return null;
        }

        [Handles(CHANGE_SPEED)]
        Reply ChangeSpeed(Request req)
        {
            SpeedCode = (int)GetU32(req.Payload, 0);
            return null;
        }

        [Handles(SET_CONFIG)]
        Reply SetConfig(Request req)
        {
            ushort kind = GetU16(req.Payload, 0);
            if (kind > 1)
                return Reply.Failed();
            Configs[kind] = Encoding.ASCII.GetString(req.Payload, 2, req.Payload.Length - 2);
            return Reply.Ok();
        }

        [Handles(SET_MP_CONFIG)]
        Reply SetMpConfig(Request req)
        {
            byte[] p = req.Payload;
            if (GetU16(p, 4) == 0)
                mpConfig.Clear();
            if (GetU16(p, 4) != mpConfig.Length)
                return Reply.Failed();
            mpConfig.Append(Encoding.ASCII.GetString(p, 8, p.Length - 8));
            if (GetU16(p, 6) == 1 && mpConfig.Length == GetU16(p, 2))
                Configs[1] = mpConfig.ToString();
            return Reply.Ok();
        }

        [Handles(GET_CONFIG)]
        Reply GetConfig(Request req)
        {
            ushort kind = GetU16(req.Payload, 0);
            return kind > 1 ? Reply.Failed() : Reply.Ok(Encoding.ASCII.GetBytes(Configs[kind]));
        }
    }
}
