using System;

namespace HUMS.ObcuDeviceDescription
{
    public class DeviceMfgInfo
    {
        public byte StructRevision;
        public UInt16 HwTarget;
        public UInt16 HwTargetVersionNumber;
        public uint SerialNumber;
        public uint ManufactureDate;
        public float TuningData;
        /// <summary>
        /// Terminated and SlewRateSlow are bytes, not bools, so any value 0–255 is kept.
        /// </summary>
        public byte Terminated;
        public byte SlewRateSlow;
        public UInt16 Crc;
    }
}
