// Stand-in for one device on the OBCU bus (the OBCU itself or a sensor), not product code.
// This part holds the addressing, identity and reprogramming behaviour; other SimDevice.*.cs parts add
// the handlers of the other command codes.
using System;
using System.IO;

namespace HUMS.Stubs
{
    public partial class SimDevice
    {
        public const ushort PING = 0x0016, SET_BUSID = 0x0001, FORCE_RESET_CAMID_TO_ZERO = 0x0031,
            GET_DEVICEID = 0x0004, SET_DEVICEID = 0x0003, FORCE_REPROGRAM = 0x001C, REPROGRAM_END = 0x001A,
            PROGRAM_FLASH = 0x001B, SET_PROGRAM = 0x0018;

        readonly ObcuStandIn bus;

        /// <summary>The CAM ID the device answers at now.</summary>
        public ushort CamId;
        /// <summary>The cam type of the device configuration ("hs-accel", "tach", ...; "obcu" for the OBCU).</summary>
        public readonly string Type;
        public readonly string Desc;
        /// <summary>A device that is not attached hears nothing.</summary>
        public bool Attached = true;
        /// <summary>The device stays silent for this many more requests.</summary>
        public int IgnoreRequests;

        /// <summary>Descriptor 0 (manufacturing info), 1 (application) and 2 (boot-loader), CRC included.</summary>
        public byte[] MfgDescriptor = new byte[32];
        public byte[] AppDescriptor = new byte[32];
        public byte[] BootDescriptor = new byte[16];

        /// <summary>True from FORCE_REPROGRAM until REPROGRAM_END.</summary>
        public bool Bootloader;
        /// <summary>The firmware image received through SET_PROGRAM, and whether PROGRAM_FLASH came.</summary>
        public MemoryStream Firmware = new MemoryStream();
        public bool Flashed;
        /// <summary>The bytes of program flash (a larger image is refused) and how long writing it takes.</summary>
        public int FlashSize = int.MaxValue, FlashMilliseconds;

        public SimDevice(ObcuStandIn bus, ushort camId, string type, string desc)
        {
            this.bus = bus;
            CamId = camId;
            Type = type;
            Desc = desc;
            ushort bootTarget = 1, appTarget = 0;
            switch (type)
            {
                case "obcu": bootTarget = 11; appTarget = 21; break;
                case "hs-accel": appTarget = 2; break;
                case "tach": appTarget = 4; break;
                case "analog": bootTarget = 16; appTarget = 19; break;
            }
            MfgDescriptor[0] = 1;
            PutU16(MfgDescriptor, 1, appTarget);
            PutU16(MfgDescriptor, 3, 1);
            PutU32(MfgDescriptor, 5, 1000u + camId);
            PutU32(MfgDescriptor, 9, 1700000000u);
            PutF32(MfgDescriptor, 13, 1.0f);
            Seal(MfgDescriptor);
            AppDescriptor[0] = 1;
            PutU32(AppDescriptor, 1, 0x00010000);
            PutU32(AppDescriptor, 5, 0x01020003);
            PutU16(AppDescriptor, 9, appTarget);
            PutU32(AppDescriptor, 11, 0x00010000);
            Seal(AppDescriptor);
            BootDescriptor[0] = 1;
            PutU32(BootDescriptor, 1, 0x01000000);
            PutU16(BootDescriptor, 5, bootTarget);
            Seal(BootDescriptor);
        }

        public ushort ReplyAddress { get { return CamId; } }

        /// <summary>Commands a sensor obeys whatever address they carry.</summary>
        public bool AcceptsAnyAddress(ushort code)
        {
            return code == FORCE_RESET_CAMID_TO_ZERO && Type != "obcu";
        }

        // ---- the identity the device reports ----
        public ushort HwTarget { get { return GetU16(MfgDescriptor, 1); } }
        public ushort BootHwTarget { get { return GetU16(BootDescriptor, 5); } }
        public float TuningFactor { get { return GetF32(MfgDescriptor, 13); } }
        public bool Terminated { get { return MfgDescriptor[17] != 0; } }
        public bool SlewRateSlow { get { return MfgDescriptor[18] != 0; } }

        [Handles(PING)]
        Reply Ping(Request req)
        {
            return Reply.Ok(req.Payload);
        }

        [Handles(SET_BUSID)]
        Reply SetBusId(Request req)
        {
            CamId = GetU16(req.Payload, 0);
            return Reply.Ok();
        }

        [Handles(FORCE_RESET_CAMID_TO_ZERO)]
        Reply ForceResetCamIdToZero(Request req)
        {
            CamId = 0;
            return Reply.Ok();
        }

        [Handles(GET_DEVICEID)]
        Reply GetDeviceId(Request req)
        {
            switch (GetU32(req.Payload, 0))
            {
                case 0: return Reply.Ok((byte[])MfgDescriptor.Clone());
                case 1: return Reply.Ok((byte[])AppDescriptor.Clone());
                case 2: return Reply.Ok((byte[])BootDescriptor.Clone());
                default: return Reply.Failed();
            }
        }

        [Handles(SET_DEVICEID)]
        Reply SetDeviceId(Request req)
        {
            if (req.Payload.Length < 19)
                return Reply.Failed();
            byte[] d = new byte[32];
            Array.Copy(req.Payload, d, Math.Min(30, req.Payload.Length));
            Seal(d);
            MfgDescriptor = d;
            PutU16(AppDescriptor, 9, HwTarget);
            Seal(AppDescriptor);
            return Reply.Ok();
        }

        [Handles(FORCE_REPROGRAM)]
        Reply ForceReprogram(Request req)
        {
            Bootloader = true;
            Flashed = false;
            Firmware = new MemoryStream();
            return Reply.Ok();
        }

        [Handles(SET_PROGRAM)]
        Reply SetProgram(Request req)
        {
            if (!Bootloader || req.Payload.Length < 12)
                return Reply.Failed();
            int offset = (int)GetU32(req.Payload, 4);
            int length = (int)GetU32(req.Payload, 8);
            if (length != req.Payload.Length - 12 || offset + length > FlashSize)
                return Reply.Failed();
            Firmware.Position = offset;
            Firmware.Write(req.Payload, 12, length);
            return Reply.Busy();    // chunk taken: send the next
        }

        [Handles(PROGRAM_FLASH)]
        Reply ProgramFlash(Request req)
        {
            System.Threading.Thread.Sleep(FlashMilliseconds);
            Flashed = Bootloader;
            return Bootloader ? Reply.Ok() : Reply.Failed();
        }

        [Handles(REPROGRAM_END)]
        Reply ReprogramEnd(Request req)
        {
            if (Bootloader && Firmware.Length > 0)
            {
                byte[] image = Firmware.ToArray();
                PutU32(AppDescriptor, 15, (uint)image.Length);
                PutU16(AppDescriptor, 19, ObcuStandIn.Crc(image, image.Length));
                Seal(AppDescriptor);
            }
            Bootloader = false;
            return Reply.Ok();
        }

        // ---- big-endian helpers ----
        public static ushort GetU16(byte[] b, int at) { return (ushort)((b[at] << 8) | b[at + 1]); }
        public static uint GetU32(byte[] b, int at) { return (uint)((b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3]); }
        public static float GetF32(byte[] b, int at) { return BitConverter.ToSingle(BitConverter.GetBytes(GetU32(b, at)), 0); }
        public static void PutU16(byte[] b, int at, ushort v) { b[at] = (byte)(v >> 8); b[at + 1] = (byte)v; }
        public static void PutU32(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        public static void PutF32(byte[] b, int at, float v) { PutU32(b, at, BitConverter.ToUInt32(BitConverter.GetBytes(v), 0)); }

        /// <summary>Writes a descriptor's CRC into its last two bytes.</summary>
        static void Seal(byte[] d)
        {
            PutU16(d, d.Length - 2, ObcuStandIn.Crc(d, d.Length - 2));
        }
    }
}
