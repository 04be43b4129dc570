/*
 * Plain field record for a device's application code; Serialize writes only StructRevision,
 * AppMainStart, VersionNumber, HwTarget and Crc.
 */
using System;

namespace HUMS.ObcuDeviceDescription
{
    public class AppCodeDescriptor
    {
        public byte StructRevision;
        public uint AppMainStart;
        public uint VersionNumber;
        public UInt16 HwTarget;
        public uint CodeLoadAddress;
        public uint CodeNumBytes;
        public UInt16 CodeCrc;
        public UInt16 Crc;
    }
}
