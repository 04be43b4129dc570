using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System;

using HUMS.ErrorLog;
using HUMS.Common;
using HUMS.AppConfiguration;

namespace HUMS.Configuration
{
    /* ======================================================= */
    /// <summary>
    /// The hardware device definition
    /// </summary>
    public class HWDefinition
    {
        #region Public Fields
        //!\brief Marshalled size of device
        public int fixedSize;

        //!\brief User text name of hw
        public string name;

        //!\brief MFX Target
        public ushort hwTargetIDNumber;

        //!\brief MFX HWVER
        public ushort hwTargetVersionNumber;
        #endregion
    }

    /* ======================================================= */
    /// <summary>
    /// Reads in the HW config XML and allows easy access to
    /// the data.
    /// </summary>
    public sealed class HWConfiguration
    {
        #region Private Fields

        /// <summary>
        /// Static initializers run in textual order, so these fields must stay above the instance
        /// field. If instance came first, the constructor would write to a null dictionary, and the
        /// later assignments would reset loaded to false and allHw to null.
        /// </summary>
        private static bool loaded = false;
        private static Dictionary<(string, int), int> bootloaderHWTargetPairs = new Dictionary<(string, int), int>();
        private static SortedList<string, HWDefinition> allHw = null;

        //!\brief XmlDocument tied to file specified in the app config
        private XmlDocument hwConfigDoc;
        private HUMS_ErrorLog log = new HUMS_ErrorLog();

        //!\brief XML file reader utility
        private XML_Utility xmlTools = new XML_Utility();

        #endregion

        #region constructor

        /*! @brief constructor
         *
         * Private null constructor to keep the constructor from being called .
         */
        private HWConfiguration() {
            InitBootloaderSensorTargetPairs();
            ReadConfig();
        }
        #endregion

        #region statics
        /* ------------------------------------------------------ */
        /// <summary>
        /// Singleton instance of this class.  Only one of these can
        /// exist at any time to prevent memory leaks and test for
        /// loading.
        /// </summary>
        public static HWConfiguration Instance {
            get {
                return instance;
            }
        }
        /*!
         * The singleton object definition.
         */
        private static readonly HWConfiguration instance = new HWConfiguration();
        #endregion

        /*! @brief Read in the application config information.
           */
        /* ------------------------------------------------------ */
        /// <summary>
        /// Read in the application config information.
        /// </summary>
        private void ReadConfig() {
            // This constructor runs during type initialization. The outer catch keeps any failure
            // from escaping as a TypeInitializationException, which would make the whole class
            // unusable.
            try {
                if (!loaded) {
                    //Reads in hardware Configuration file informaiton
                    try {
                        hwConfigDoc = xmlTools.XML_LoadDocumentFromFile(Config.HwConfigPath);
                        if (hwConfigDoc != null) {
                            // Only a non-null document counts as loaded. After a failed load allHw
                            // stays null, and the name and target lookups return null or the
                            // fallback text.
                            loaded = true;
                        }
                    }
                    catch (Exception err) {
                        log.LogMessage(err, "Configuration.LoadError", Config.HwConfigPath, err.Message);
                    }
                    if (loaded) {
                        //Call function to Read hw config here.
                        ReadHwConfig();
                    }
                }
            }
            catch (Exception err) {
                log.LogMessage(err, "Configuration.UnknownError", err.Message);
            }
        }

        /* ------------------------------------------------------ */
        /// <summary>
        /// Read the HW configuration file.
        /// </summary>
        private void ReadHwConfig() {
            // The list is created before the item check, so a file with no hwitem elements leaves
            // an empty list rather than null.
            allHw = new SortedList<string, HWDefinition>();
            // The "//" path matches hwitem elements at any depth, not only directly under the
            // root.
            XmlNodeList items = hwConfigDoc.SelectNodes("//hwitem");
            if (items == null || items.Count == 0) {
                log.LogMessage(null, "Element 'hwitem' not found when loading the HW Configuration.");
                return;
            }
            foreach (XmlNode item in items) {
                HWDefinition currentHW = new HWDefinition();

                currentHW.name = xmlTools.GetXmlNodeAttributeString(item, "name");
                currentHW.fixedSize = (int)xmlTools.GetXmlNodeAttributeInt32(item, "structfixedsize");

                XmlNode node = item.SelectSingleNode("targetid");
                // A value outside 0..65535 wraps when cast to ushort in an unchecked context, e.g.
                // 65536 becomes 0.
                currentHW.hwTargetIDNumber = (ushort)xmlTools.GetXmlNodeValueInt32(node);

                node = item.SelectSingleNode("targetvernum");
                currentHW.hwTargetVersionNumber = (ushort)xmlTools.GetXmlNodeValueInt32(node);

                // Add throws on a duplicate or null name. The outer catch in ReadConfig logs it,
                // and allHw keeps only the items added before it.
                allHw.Add(currentHW.name, currentHW);
            }
        }

        /* ------------------------------------------------------ */
        /// <summary>
        /// returns the list of HW Names
        /// </summary>
        /// <returns>List of HW Names</returns>
        public static string[] HardwareNames() {
            if (allHw == null) {
                return null;
            }

            // Names come back in the SortedList key order.
            var hwnames = new string[allHw.Count];
            short index = 0;
            foreach (var entry in allHw.Keys) {
                hwnames[index++] = entry;
            }

            return hwnames;
        }

        /* ------------------------------------------------------ */
        /// <summary>
        /// sets up the bootloader and the sensors associated with the target id from the bootloader
        /// </summary>
        private void InitBootloaderSensorTargetPairs()
        {
            // Keys are (device name, bootloader target id) and values are hw target ids. One
            // device can have several bootloader ids, e.g. ("Tach Sensor", 1) gives 4 and ("Tach
            // Sensor", 33) gives 30. Indexer assignment overwrites a repeated key instead of
            // throwing.
            bootloaderHWTargetPairs[("Analog Sensor", 16)] = 19;
            bootloaderHWTargetPairs[("Arinc Sensor", 1)] = 7;
            bootloaderHWTargetPairs[("Flutter Sensor", 1)] = 24;
            bootloaderHWTargetPairs[("Flutter Sensor", 33)] = 31;
            bootloaderHWTargetPairs[("High Speed Sensor", 1)] = 2;
            bootloaderHWTargetPairs[("High Speed Sensor", 33)] = 28;
            bootloaderHWTargetPairs[("Tach Sensor", 1)] = 4;
            bootloaderHWTargetPairs[("Tach Sensor", 33)] = 30;
            bootloaderHWTargetPairs[("Tracker Sensor", 1)] = 18;
            bootloaderHWTargetPairs[("Tracker Sensor", 33)] = 34;
            bootloaderHWTargetPairs[("Triax Sensor", 1)] = 23;
            bootloaderHWTargetPairs[("Triax Sensor", 33)] = 32;
            bootloaderHWTargetPairs[("Dual-Tach Sensor", 33)] = 39;
            bootloaderHWTargetPairs[("Gen 2 OBCU Kestrel Control", 11)] = 21;
            bootloaderHWTargetPairs[("Gen 2 State Sensor", 10)] = 5;
            bootloaderHWTargetPairs[("Gen 2 Regime Sensor", 10)] = 14;
            bootloaderHWTargetPairs[("Gen 2 OBCU Kestrel Secure Control", 11)] = 42;
            bootloaderHWTargetPairs[("Gen 3 OBCU Kestrel Control", 11)] = 36;
            bootloaderHWTargetPairs[("Gen 3 State Sensor", 10)] = 38;
            bootloaderHWTargetPairs[("Gen 3 Regime Sensor", 10)] = 37;
            bootloaderHWTargetPairs[("Gen 3 OBCU Kestrel Secure Control", 11)] = 43;
        }

        /* ------------------------------------------------------ */
        /// <summary>
        /// creates a list of the sensor names from the bootloader target ids
        /// </summary>
        /// <returns>List of sensor names</returns>
        public static string[] SensorNames()
        {
            if (bootloaderHWTargetPairs == null)
            {
                return null;
            }
            var sensor = new List<string>();
            foreach (var hw in bootloaderHWTargetPairs.Keys)
            {
                sensor.Add(hw.Item1);
            }
            // Distinct is needed because a device name appears once per bootloader id. "Tach
            // Sensor" has two keys but is returned once.
            return sensor.Distinct().ToArray();
        }

        /* ------------------------------------------------------ */
        /// <summary>
        /// returns the hw target id dependent upon the bootloader target id
        /// </summary>
        /// <param name="blTarget">bootloader target id</param>
        /// <returns>hw target id</returns>
        public static int HwTargetforDeviceandBootloader(int blTarget, string deviceName)
        {
            // Matching is exact and case-sensitive on the name. An unknown pair returns 0.
            if (bootloaderHWTargetPairs.ContainsKey((deviceName, blTarget)))
            {
                return bootloaderHWTargetPairs[(deviceName, blTarget)];
            }
            return 0;
        }

        /* ------------------------------------------------------ */
        /// <summary>
        /// returns the specific hw definition dependent upon hwname
        /// </summary>
        /// <param name="name">HardWare Name</param>
        /// <returns>HW Configuration Item</returns>
        public static HWDefinition HwDefinitionForName(string name) {
            HWDefinition retVal = null;
            if (allHw != null) {
                // SortedList.ContainsKey throws ArgumentNullException for a null name.
                if (allHw.ContainsKey(name)) {
                    retVal = allHw[name];
                }
            }

            return retVal;
        }

        /* ------------------------------------------------------ */
        /// <summary>
        /// returns the HWName from the target id
        /// </summary>
        /// <param name="target">hw target id</param>
        /// <returns>HW Name</returns>
        public static string HWNameFromTarget(int target) {
            // With no match the target number itself is returned as text, e.g. 19 gives "19".
            string retVal = target.ToString();
            if (allHw != null) {
                // The loop does not stop at the first match. If several definitions share a target
                // id, the last one in sorted-name order wins.
                foreach (var hw in allHw) {
                    if (hw.Value.hwTargetIDNumber == target) {
                        retVal = hw.Key;
                    }
                }
            }

            return retVal;
        }

        /* ------------------------------------------------------ */
        /// <summary>
        /// returns HW Definition from target id
        /// </summary>
        /// <param name="target">hw target id</param>
        /// <returns>HW Configuration Item</returns>
        public static HWDefinition HWDefinitionForTarget(int target) {
            HWDefinition retVal = null;
            if (allHw != null) {
                // As in HWNameFromTarget, the last match in sorted-name order is returned.
                foreach (var hw in allHw) {
                    if (hw.Value.hwTargetIDNumber == target) {
                        retVal = allHw[hw.Key];
                    }
                }
            }

            return retVal;
        }
    }
}
