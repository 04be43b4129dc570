/*
 * Keeps one process-wide table of the boot, application and hardware records reported for each
 * device, keyed and ordered by device id, and writes it out as an XML file. Each Add method first
 * makes sure an entry exists for the id, then replaces only its own part, so parts can arrive
 * separately and in any order. FilterByAppTargetAndVersion reads the application parts to pick
 * device ids. Serialize walks the table in ascending id order, writes identity header fields from
 * configuration, then one descriptor element per device holding only its non-null parts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using HUMS.Configuration;
using HUMS.Common;


namespace HUMS.ObcuDeviceDescription
{
    public sealed class DeviceDescriptorContainer
    {
        /// <summary>
        /// Shared by all static methods; SortedList keeps keys ascending, which fixes the order of
        /// both filter results and serialized descriptors.
        /// </summary>
        static SortedList<UInt16,DeviceDescriptor> devDescList = new SortedList<ushort,DeviceDescriptor>();

        /// <summary>
        /// Pre-creates an empty entry for every device in the configured device list; a duplicated
        /// id in that list still gives a single entry because AddDevice skips existing keys.
        /// </summary>
        DeviceDescriptorContainer()
        {
            List<OBCU_Device> deviceList = ObcuDeviceConfiguration.GetDevices();
            foreach (OBCU_Device dev in deviceList)
            {
                AddDevice(dev.id);
            }            
        }

        /// <summary>
        /// Creates an empty descriptor only when the id is absent, so calling it again never
        /// discards parts already stored.
        /// </summary>
        public static void AddDevice(UInt16 deviceId)
        {
            if (!devDescList.ContainsKey(deviceId))
            {
                devDescList.Add(deviceId, new DeviceDescriptor());
            }
        }

        /// <summary>
        /// Replaces any earlier boot record for the id and leaves its app and hardware parts
        /// untouched; the next two methods follow the same pattern for their own part.
        /// </summary>
        public static void AddDeviceBootDescriptor(UInt16 deviceId, BootRevisionInfo BootDescriptor)
        {
            AddDevice(deviceId);
            devDescList[deviceId].BootDescriptor = BootDescriptor;
        }
        
        public static void AddDeviceAppDescriptor(UInt16 deviceId, AppCodeDescriptor AppDescriptor)
        {
            AddDevice(deviceId);
            devDescList[deviceId].AppDescriptor = AppDescriptor;
        }

        public static void AddDeviceHwDescriptor(UInt16 deviceId, DeviceMfgInfo HwDescriptor)
        {
            AddDevice(deviceId);
            devDescList[deviceId].HwDescriptor = HwDescriptor;
        }

        /// <summary>
        /// Returns, in ascending order, the ids of devices whose app record exists, targets
        /// HwTarget and carries a version other than VersionNumber. Example: with HwTarget 3 and
        /// VersionNumber 5, a device with app target 3 and version 4 is listed; version 5, target 2
        /// or no app record at all is skipped. Returns an empty list when nothing matches.
        /// </summary>
        public static List<UInt16> FilterByAppTargetAndVersion(UInt16 HwTarget, UInt16 VersionNumber)
        {
            List<UInt16> filteredList = new List<ushort>();
            
            foreach (UInt16 devKey in devDescList.Keys)
            {
                DeviceDescriptor dd = devDescList[devKey];
                if (dd.AppDescriptor != null)
                {
                    // The UInt16 version argument is widened to uint for the comparison, so a
                    // stored version above 65535 never equals it.
                    if ((dd.AppDescriptor.HwTarget == HwTarget) && (dd.AppDescriptor.VersionNumber != VersionNumber))
                    {
                        filteredList.Add(devKey);
                    }
                }
            }
            
            return filteredList;
        }

        /// <summary>
        /// Overwrites filepath with hand-built XML and returns true once writing has begun; a path
        /// that cannot be opened shows up as an exception from the StreamWriter constructor.
        /// </summary>
        public static bool Serialize(string filepath)
        {
            bool success = false;
            // Passing false for append truncates an existing file; Encoding.UTF8 makes the writer
            // emit a byte order mark before the declaration.
            using (StreamWriter sw = new StreamWriter(filepath, false, Encoding.UTF8))
            {
                if (sw != null)
                {
                    success = true;
                    sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
                    sw.WriteLine("<thmdescriptors>");
                    sw.Write("<fleet>");
                    // SecurityElement.Escape replaces characters such as < and & with XML entities
                    // so the name cannot break the markup.
                    sw.Write(System.Security.SecurityElement.Escape(ObcuIdentityConfiguration.SiteName));
                    sw.WriteLine("</fleet>");
                    sw.Write("<aircraft>");
                    sw.Write(System.Security.SecurityElement.Escape(ObcuIdentityConfiguration.LocationName));
                    sw.WriteLine("</aircraft>");
                    sw.Write("<aircrafttype>");
                    sw.Write(ObcuDeviceConfiguration.AssemblyName);
                    sw.WriteLine("</aircrafttype>");
                    sw.Write("<sernum>");
                    sw.Write(ObcuSerialNumberConfiguration.SerialNumber);
                    sw.WriteLine("</sernum>");
                    sw.Write("<time>");
                    sw.Write(HUMS.Common.StringUtilities.MakeUTCTimeString(DateTime.UtcNow));
                    sw.WriteLine("</time>");

                    foreach (UInt16 deviceId in devDescList.Keys)
                    {
                        DeviceDescriptor entry = devDescList[deviceId];
                        sw.WriteLine("<descriptor>");
                        sw.Write("<deviceid>");
                        sw.Write((int)deviceId);
                        sw.WriteLine("</deviceid>");
                        // Sections appear in hw, app, boot order, and each is left out when that
                        // part was never set. A device known only from configuration yields just
                        // its deviceid element.
                        if (entry.HwDescriptor != null)
                        {
                            sw.WriteLine("<hw>");
                            sw.WriteLine(String.Format("<rev>{0}</rev>", entry.HwDescriptor.StructRevision));
                            sw.WriteLine(String.Format("<tgt>{0}</tgt>", entry.HwDescriptor.HwTarget));
                            sw.WriteLine(String.Format("<tgtvernum>{0}</tgtvernum>", entry.HwDescriptor.HwTargetVersionNumber));
                            sw.WriteLine(String.Format("<sernum>{0}</sernum>", entry.HwDescriptor.SerialNumber));
                            sw.WriteLine(String.Format("<mdate>{0}</mdate>", entry.HwDescriptor.ManufactureDate));
                            sw.WriteLine(String.Format("<crc>{0}</crc>", entry.HwDescriptor.Crc));
                            sw.WriteLine("</hw>");
                        }
                        if (entry.AppDescriptor != null)
                        {
                            sw.WriteLine("<app>");
                            sw.WriteLine(String.Format("<rev>{0}</rev>", entry.AppDescriptor.StructRevision));
                            sw.WriteLine(String.Format("<start>{0}</start>", entry.AppDescriptor.AppMainStart));
                            sw.WriteLine(String.Format("<vernum>{0}</vernum>", entry.AppDescriptor.VersionNumber));
                            sw.WriteLine(String.Format("<tgt>{0}</tgt>", entry.AppDescriptor.HwTarget));
                            sw.WriteLine(String.Format("<crc>{0}</crc>", entry.AppDescriptor.Crc));
                            sw.WriteLine("</app>");
                        }
                        if (entry.BootDescriptor != null)
                        {
                            sw.WriteLine("<boot>");
                            sw.WriteLine(String.Format("<rev>{0}</rev>", entry.BootDescriptor.StructRevision));
                            sw.WriteLine(String.Format("<vernum>{0}</vernum>", entry.BootDescriptor.VersionNumber));
                            sw.WriteLine(String.Format("<tgt>{0}</tgt>", entry.BootDescriptor.HwTarget));
                            sw.WriteLine(String.Format("<crc>{0}</crc>", entry.BootDescriptor.Crc));
                            sw.WriteLine("</boot>");
                        }
                        sw.WriteLine("</descriptor>");
                    }
                    sw.WriteLine("</thmdescriptors>");
                    sw.Close();
                }
                else
                {
                    success = false;
                }
            }
            return success;

        }
    }
}
