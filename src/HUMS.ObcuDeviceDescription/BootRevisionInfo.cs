/*
 * Plain field record for boot code; Serialize writes all four fields.
 */
using System;

namespace HUMS.ObcuDeviceDescription
{
    public class BootRevisionInfo
    {
        public byte StructRevision;
        public UInt32 VersionNumber;
        public UInt16 HwTarget;
        public UInt16 Crc;
    }
}
