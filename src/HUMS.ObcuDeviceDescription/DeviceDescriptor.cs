/*
 * Groups one device's boot, app and hardware records; each may be null.
 */
namespace HUMS.ObcuDeviceDescription
{
    public class DeviceDescriptor
    {
        public BootRevisionInfo BootDescriptor;
        public AppCodeDescriptor AppDescriptor;
        public DeviceMfgInfo HwDescriptor;
    }
}
