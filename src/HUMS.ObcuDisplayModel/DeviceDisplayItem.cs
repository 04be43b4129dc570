/*
 * Pairs a display name with a 16-bit id, and turning the item into text gives the name alone,
 * never the id.
 */
using System;

namespace HUMS.ObcuDisplayModel
{
    public class DeviceDisplayItem
    {
        public string displayName;
        public UInt16 id;

        public DeviceDisplayItem(string n, UInt16 i)
        {
            displayName = n;
            id = i;
        }

        public override string ToString()
        {
            return displayName;
        }
    }
}
