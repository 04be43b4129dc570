/*
 * Loads an XML device-configuration document into one shared in-memory OBCU description and
 * answers lookups against it through static accessors. ReadConfig loads the document and, only
 * once loading succeeds, clears the per-load static collections. ReadObcuConfig then reads the
 * asmtype attributes and calls the channel, cam, script, assembly, tuning and BIT readers in turn,
 * each filling its own part of thisObcu. The accessors read thisObcu, the channel id lists and the
 * calibration dictionary, so they reflect file data only after ReadConfig has returned true. Any
 * exception raised inside ReadConfig is logged and turned into a false return.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using HUMS.Common;
using HUMS.ErrorLog;

namespace HUMS.Configuration
{
    /// <summary>
    /// ReadScriptList sets one of these by matching a script's actcode attribute exactly and
    /// case-sensitively against the member names, and any other text becomes UNK.
    /// </summary>
    public enum ScriptActionTypes
    {
        ACQ, ACQ_NONSYNC, ACQ_DATAONLY, CFG, BIT, RAW, HI_SPD, UNK
    };

    /// <summary>
    /// ReadDeviceList maps sixteen lowercase cam type strings onto these and ReadBitConfig maps
    /// three, with unmatched strings becoming Unknown; neither parser produces the Hsss, SPU, NCU
    /// or BitBoard members.
    /// </summary>
    public enum OBCU_DeviceType
    {
        HS_Accel, LS_Accel, Motor_Accel, Impact_Accel, Tach, State, Regime, Analog, Pressure, Current, 
        Tracker, Arinc, Can_Bus, Flutter, Tach_From_Vibe, Dual_Tach, Unknown,
        HsssParameter, HsssParameterAlternate, HsssRegime, HsssRegimeSpecific, SPU, NCU, BitBoard
    };

    /// <summary>
    /// ReadChannelList gives Continuous only for the type text "c" and Triggered for anything else,
    /// so parsing never yields Unknown.
    /// </summary>
    public enum OBCU_ChannelType
    {
        Triggered, Continuous, Unknown
    };

    // =========================================================================
    //
    // =========================================================================
    public class ObcuDeviceConfiguration
    {
        /// <summary>XML document storing the acqcommands for this obcu version.</summary>
        private XmlDocument devConfigDoc = null;
        /// <summary>
        /// Used through the singleton by the static methods, which have no instance of their own.
        /// </summary>
        private HUMS_ErrorLog log = new HUMS_ErrorLog();
        private XML_Utility xmlTools = new XML_Utility();

        /// <summary>
        /// ReadConfig clears this first and sets it once the document loads; it stays true only if
        /// every parse step completes without throwing.
        /// </summary>
        static bool loaded = false;
        /// <summary>
        /// The static instance initializer comes after this one, so the constructor replaces this
        /// null with an empty OBCU, and each successful ReadConfig replaces it again.
        /// </summary>
        static OBCU thisObcu = null;

        // =============================================================================
        /// <summary>
        /// Specific constructor for setting a specific configuration.
        /// </summary>
        // =============================================================================
        private ObcuDeviceConfiguration()
        {
            // Runs once while the static instance field is being initialized, so an empty OBCU is
            // in place before any ReadConfig call.
            thisObcu = new OBCU();
        }

        /// <summary>
        /// Singleton instance of HUMS config.
        /// </summary>
        private static readonly ObcuDeviceConfiguration instance = new ObcuDeviceConfiguration();
        public static ObcuDeviceConfiguration Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// This method will read filename then parse out the commands ready for use.
        /// </summary>
        /// <param name="filename">The filename/path of the acqcommands file to be parsed.</param>
        public static bool ReadConfig(string filename, bool addConfigPath)
        {
            // With addConfigPath true, filename is appended to ConfigPath by plain concatenation,
            // so "obcu.xml" becomes ConfigPath + "obcu.xml" with no separator added.
            string fn;
            if (addConfigPath)
            {
                fn = HUMS.AppConfiguration.Config.ConfigPath + filename; // default config path
            }
            else
            {
                fn = filename; // just use the filename/path supplied
            }

            // Cleared up front so that a failed call reports false even after an earlier success.
            loaded = false;
            try
            {
                // -------------------------------------------------------------------------
                // Step 1. Load the top-level XML document.
                // -------------------------------------------------------------------------
                try
                {
                    instance.devConfigDoc = instance.xmlTools.XML_LoadDocumentFromFile(fn);
                    if (instance.devConfigDoc != null)
                    {
                        loaded = true;

                        // Old calibration entries, channel id lists and OBCU data are discarded
                        // only after a document loads, so if loading fails the earlier data stays
                        // in place while Loaded reports false.
                        AnalogCalibrationConfigurations.Clear();
                        channel1_devices.Clear();
                        channel2_devices.Clear();
                        channel3_devices.Clear();
                        thisObcu = new OBCU();
                    }
                }
                catch (Exception xx)
                {
                    // The inner handler catches load errors, which leaves the outer handler to
                    // catch failures raised while parsing.
                    loaded = false;
                    instance.log.LogMessage(xx, "Error loading the XML config file {0}.", fn);
                }

                // -------------------------------------------------------------------------
                // Step 2. Parse the document contents. The configuration should contain:
                //
                // <obcu>
                //  <channels>         - list of COM channels on the OBCU
                //  <cams>             - list of devices on the OBCU
                //  <script>           - list of acquisition commands on the OBCU
                //  <asmconfig>        - OBCU Assembly/
                //
                // </obcu>
                // -------------------------------------------------------------------------
                if (loaded) ReadObcuConfig();
            }
            catch (Exception xx)
            {
                // Reached when ReadObcuConfig throws, for example on a missing obcu or asmtype
                // element or a repeated channel or cam id; thisObcu is then left partly filled
                // while false is returned.
                loaded = false;
                instance.log.LogMessage(xx, "Error loading the XML command file {0}.", fn);
            }

            return loaded;
        }

        /// <summary>
        /// The readers run in this order, so when one throws, the parts filled by earlier readers
        /// remain. ReadBitConfig searches the whole document, while the other readers work under
        /// the obcu node.
        /// </summary>
        private static void ReadObcuConfig()
        {
            // get the obcu element in the dcc (dev config) file
            System.Xml.XmlNode obcuNode = instance.devConfigDoc.SelectSingleNode("//obcu");
            // Both //obcu and //asmtype match anywhere in the document, and the first match is
            // used.
            if (obcuNode == null)
            {
                instance.log.LogMessage(null, "Element 'obcu' not found when loading the Configuration.");
                throw new System.Exception("Error: No OBCU Node.");
            }

            // -------------------------------------------------------------------------            
            // Get the assembly type information for the ASM-UX-162 use.
            // -------------------------------------------------------------------------
            System.Xml.XmlNode asmNode = instance.devConfigDoc.SelectSingleNode("//asmtype");
            if (asmNode == null)
            {
                instance.log.LogMessage(null, "Element 'asmtype' not found when loading the Configuration.");
                throw new System.Exception("Error: no asmtype Node");
            }

            // These two attributes are what AssemblyName and AssemblyVersion later return.
            thisObcu.acTypeName = instance.xmlTools.GetXmlNodeAttributeString(asmNode, "name");
            thisObcu.acVersion = instance.xmlTools.GetXmlNodeAttributeString(asmNode, "version");

            // -------------------------------------------------------------------------
            // Get the list of channel configs in the dcc (dev config) file & populate 
            // the OBCU config
            // -------------------------------------------------------------------------
            instance.ReadChannelList(obcuNode, thisObcu);

            // -------------------------------------------------------------------------            
            // Get the list of cams (devices) in the dcc (dev config) file & populate 
            // the OBCU config
            // -------------------------------------------------------------------------
            instance.ReadDeviceList(obcuNode, thisObcu);

            // -------------------------------------------------------------------------            
            // Get the list of scripts in the dcc (dev config) file & populate the OBCU
            // config structure.
            // -------------------------------------------------------------------------
            instance.ReadScriptList(obcuNode, thisObcu);

            // -------------------------------------------------------------------------            
            // Get the assembly configuration
            // -------------------------------------------------------------------------
            instance.ReadAssemblyConfig(obcuNode, thisObcu);

            // -------------------------------------------------------------------------            
            // Get the list of scrip tuning values (true/false flags used to control script code)
            // -------------------------------------------------------------------------
            instance.ReadScriptTuningDictionary(obcuNode, thisObcu);


            // -------------------------------------------------------------------------            
            // Get the bit parameter list from the asm node.
            // -------------------------------------------------------------------------
            instance.ReadBitConfig(thisObcu);
        }

        /// <summary>
        /// Builds obcu.channel keyed by channel id. A missing channels or channel element is only
        /// logged, which leaves obcu.channel unchanged and does not fail the load.
        /// </summary>
        private void ReadChannelList(XmlNode obcuNode, OBCU obcu)
        {
            System.Xml.XmlNode chsNode = obcuNode.SelectSingleNode("channels");
            if (chsNode == null)
            {
                log.LogMessage(null, "Element 'channels' not found when loading the Configuration.");
                return;
            }

            System.Xml.XmlNodeList channelNodes = chsNode.SelectNodes("channel");
            if ((channelNodes == null) || (channelNodes.Count == 0))
            {
                log.LogMessage(null, "Element 'channel' not found when loading the Configuration.");
                return;
            }

            // SortedList.Add throws on a repeated channel id, which aborts the whole parse.
            obcu.channel = new SortedList<uint, OBCU_Channel>();
            foreach (XmlNode channelnode in channelNodes)
            {
                OBCU_Channel ch = new OBCU_Channel();

                string s = string.Empty;
                ch.id = xmlTools.GetXmlNodeAttributeInt32(channelnode, "id");
                ch.address = xmlTools.GetXmlNodeAttributeString(channelnode, "address");
                ch.baud = (int)xmlTools.GetXmlNodeAttributeInt32(channelnode, "baud");

                s = xmlTools.GetXmlNodeAttributeString(channelnode, "type");
                // Only the exact lowercase "c" counts as continuous, so "C" or an empty attribute
                // gives Triggered.
                if (s.Equals("c"))
                {
                    ch.chType = OBCU_ChannelType.Continuous;
                }
                else
                {
                    ch.chType = OBCU_ChannelType.Triggered;
                }

                obcu.channel.Add(ch.id, ch);
            }
        }

        /// <summary>
        /// Builds obcu.device, the per-channel id lists and one calibration entry list per cam. A
        /// control device is always added first at id 0xFF00.
        /// </summary>
        private void ReadDeviceList(XmlNode obcuNode, OBCU obcu)
        {
            System.Xml.XmlNode camsNode = obcuNode.SelectSingleNode("cams");
            if (camsNode == null)
            {
                log.LogMessage(null, "Element 'cams' not found when loading the Configuration.");
                return;
            }

            System.Xml.XmlNodeList deviceNodes = camsNode.SelectNodes("cam");
            if ((deviceNodes == null) || (deviceNodes.Count == 0))
            {
                log.LogMessage(null, "Element 'cam' not found when loading the Configuration.");
                return;
            }

          

            obcu.device = new SortedList<uint, OBCU_Device>();

            // -------------------------------------------------------------------------
            // Always Ceate the OBCU control "device" 
            // -------------------------------------------------------------------------
            OBCU_Device controlDevice = new OBCU_Device();
            // No cam element stands behind id 0xFF00; a cam with that same id makes device.Add
            // throw. This entry appears in GetDevices and GetDeviceIds but has no calibration
            // entry.
            controlDevice.id = 0xFF00;
            controlDevice.desc = "OBCU Control";
            obcu.device.Add(0xFF00, controlDevice);

            foreach (XmlNode devicenode in deviceNodes)
            {
                OBCU_Device dev = new OBCU_Device();
                dev.id = (UInt16)xmlTools.GetXmlNodeAttributeInt32(devicenode, "id");

                string s = xmlTools.GetXmlNodeAttributeString(devicenode, "type");
                // Matching is exact and case-sensitive; note that hs-tachfvibe maps to
                // Tach_From_Vibe and dualinput-tach maps to Dual_Tach.
                if (s.Equals("hs-accel")) { dev.type = OBCU_DeviceType.HS_Accel; }
                else if (s.Equals("hs-tachfvibe")) { dev.type = OBCU_DeviceType.Tach_From_Vibe; }
                else if (s.Equals("ls-accel")) { dev.type = OBCU_DeviceType.LS_Accel; }
                else if (s.Equals("tach")) { dev.type = OBCU_DeviceType.Tach; }
                else if (s.Equals("motor-accel")) { dev.type = OBCU_DeviceType.Motor_Accel; }
                else if (s.Equals("impact-accel")) { dev.type = OBCU_DeviceType.Impact_Accel; }
                else if (s.Equals("current")) { dev.type = OBCU_DeviceType.Current; }
                else if (s.Equals("state")) { dev.type = OBCU_DeviceType.State; }
                else if (s.Equals("regime")) { dev.type = OBCU_DeviceType.Regime; }
                else if (s.Equals("analog")) { dev.type = OBCU_DeviceType.Analog; }
                else if (s.Equals("pressure")) { dev.type = OBCU_DeviceType.Pressure; }
                else if (s.Equals("tracker")) { dev.type = OBCU_DeviceType.Tracker; }
                else if (s.Equals("arinc")) { dev.type = OBCU_DeviceType.Arinc; }
                else if (s.Equals("canbus")) { dev.type = OBCU_DeviceType.Can_Bus; }
                else if (s.Equals("flutter")) { dev.type = OBCU_DeviceType.Flutter; }
                else if (s.Equals("dualinput-tach")) { dev.type = OBCU_DeviceType.Dual_Tach; }
                else { dev.type = OBCU_DeviceType.Unknown; }

                dev.desc = xmlTools.GetXmlNodeAttributeString(devicenode, "desc");
                dev.channel = xmlTools.GetXmlNodeAttributeInt32(devicenode, "channel");

                // This is overwritten for every cam, so the control device ends up on the channel
                // of the last cam listed, and ChannelForDevice(0xFF00) reports that channel.
                controlDevice.channel = dev.channel; 
                // Only channels 1 to 3 are tracked for GetChannelDevices; a cam on any other
                // channel is still stored in obcu.device.
                if (dev.channel == 1) channel1_devices.Add(dev.id);

                if (dev.channel == 2) channel2_devices.Add(dev.id);

                if (dev.channel == 3) channel3_devices.Add(dev.id);

                // NOTE: Regimes contain cnofiguration strings

                // NOTE: the camid is needed to find out if this is a CAM2 or CAM3 or CAM4
                XmlNodeList acqcfgNode = devicenode.SelectNodes("acqcfg");
                // Each acqcfg child is kept as its full XML text in document order. RegimeFlags
                // and DeviceConfig search these strings, and DeviceConfig returns the first one
                // for regime flags 0.
                if (acqcfgNode != null)
                {
                    for (int ii = 0; ii < acqcfgNode.Count; ii++)
                    {
                        XmlNode cfg = acqcfgNode[ii];
                        if (cfg != null)
                        {
                            string cfgstr = cfg.OuterXml;
                            dev.acqconfig.Add(cfgstr);
                        }
                    }
                }
                else
                {
                    dev.acqconfig.Add(string.Empty);
                }

                // NOTE: Regimes contain cnofiguration strings
                acqcfgNode = devicenode.SelectNodes("asmcnfg");
                // The asmcnfg children are stored the same way, as full XML text in order, for
                // DeviceAssemblyConfig.
                if (acqcfgNode != null)
                {
                    for (int ii = 0; ii < acqcfgNode.Count; ii++)
                    {
                        XmlNode cfg = acqcfgNode[ii];
                        if (cfg != null)
                        {
                            string asmcfgstr = cfg.OuterXml;
                            dev.asmconfig.Add(asmcfgstr);
                        }
                    }
                }
                else
                {
                    dev.asmconfig.Add(string.Empty);
                }

                XmlNode calCfgNode = devicenode.SelectSingleNode("calcfg");
                if (calCfgNode != null)
                {
                    // Sine-wave entries are numbered from 1 within each device in listed order,
                    // while DC entries get generator channel 0; for example, types V, A, V, A give
                    // 0, 1, 0, 2.
                    ushort genChan = 1;

                    // NOTE: calibration nodes contain calibration parameters

                    XmlNodeList calListNodes = calCfgNode.SelectNodes("c");

                    List<AnalogCalibrationChannel> calChannelList = new List<AnalogCalibrationChannel>();

                    // A calcfg with no c children stores an empty list for the device.
                    foreach (XmlNode calNode in calListNodes)
                    {
                        AnalogCalibrationChannel calChannel = new AnalogCalibrationChannel();

                        string channels = xmlTools.GetXmlNodeAttributeString(calNode, "channels");
                        uint inputValue = xmlTools.GetXmlNodeAttributeInt32(calNode, "value");
                        string type = xmlTools.GetXmlNodeAttributeString(calNode, "type");

                        calChannel.inputValue = inputValue;

                        // For example, channels "1-4", value 5 and type V give "Channels: 1-4" and
                        // then, on a new line, "Setting: 5V".
                        calChannel.description = string.Format("Channels: {0}\nSetting: {1}{2}", channels, inputValue, type);

                        // Only the exact type V means DC; any other type, including an empty one,
                        // is treated as a sine wave and takes the next generator channel.
                        if (type == "V")
                        {
                            calChannel.type = InputSignalType.DC;
                            calChannel.generatorChannel = 0;
                        }
                        else
                        {
                            calChannel.type = InputSignalType.SINEWAVE;
                            calChannel.generatorChannel = genChan;
                            genChan++;
                        }

                        calChannelList.Add(calChannel);
                    }

                    // Keyed by the 16-bit device id; a repeated id throws here, before the device
                    // itself is added.
                    AnalogCalibrationConfigurations.Add(dev.id, calChannelList);
                }
                else
                {
                    // Without a calcfg the device still gets one placeholder entry, so
                    // GetAnalogCalibrationConfig finds every parsed cam id.
                    List<AnalogCalibrationChannel> calChannelList = new List<AnalogCalibrationChannel>();

                    AnalogCalibrationChannel calChannel = new AnalogCalibrationChannel();

                    calChannel.description = "Calibration Config Missing.";

                    calChannelList.Add(calChannel);

                    AnalogCalibrationConfigurations.Add(dev.id, calChannelList);
                }

                obcu.device.Add(dev.id, dev);
            }
        }

        /// <summary>
        /// Builds obcu.script in document order; as with channels, a missing scripts or script
        /// element is only logged.
        /// </summary>
        private void ReadScriptList(XmlNode obcuNode, OBCU obcu)
        {
            System.Xml.XmlNode scpsNode = obcuNode.SelectSingleNode("scripts");
            if (scpsNode == null)
            {
                log.LogMessage(null, "Element 'scripts' not found when loading the Configuration.");
                return;
            }

            System.Xml.XmlNodeList scriptNodes = scpsNode.SelectNodes("script");
            if ((scriptNodes == null) || (scriptNodes.Count == 0))
            {
                log.LogMessage(null, "Element 'script' not found when loading the Configuration.");
                return;
            }

            obcu.script = new AcquisitionScriptList();
            foreach (XmlNode scriptnode in scriptNodes)
            {

                AcquisitionScript scpt = new AcquisitionScript();

                scpt.scriptIndex = (int)xmlTools.GetXmlNodeAttributeInt32(scriptnode, "index");


                string s = xmlTools.GetXmlNodeAttributeString(scriptnode, "period");
                if (!String.IsNullOrEmpty(s))
                {
                    // Without a period attribute the period defaults to 60 minutes; see
                    // ExtractPeriodInMinutes for how suffixes are handled.
                    scpt.period = ExtractPeriodInMinutes(s);
                }
                else
                {
                    scpt.period = 60;
                }

                s = xmlTools.GetXmlNodeAttributeString(scriptnode, "init");
                int i = 0;
                if (!String.IsNullOrEmpty(s))
                {
                    if (int.TryParse(s, out i))
                    {
                        scpt.init = false;
                    }
                    else
                    {
                        scpt.init = false;
                    }
                }
                else
                {
                    scpt.init = false;
                }

                s = xmlTools.GetXmlNodeAttributeString(scriptnode, "f");
                if (!String.IsNullOrEmpty(s))
                {
                    // A value that cannot be parsed or is out of range, such as 70000, is stored
                    // as flags 0.
                    if (!(UInt16.TryParse(s, out scpt.flags))) scpt.flags = 0;
                }
                else
                {
                    scpt.flags = 0;
                }
                

                scpt.desc = xmlTools.GetXmlNodeAttributeString(scriptnode, "desc");

                s = xmlTools.GetXmlNodeAttributeString(scriptnode, "dependson");
                if (!String.IsNullOrEmpty(s))
                {
                    // An absent or unparsable dependson value is stored as 0, the same as an
                    // explicit 0.
                    if (!Int32.TryParse(s, out scpt.prerequisiteScriptIndex)) scpt.prerequisiteScriptIndex = 0;
                }
                else
                {
                    scpt.prerequisiteScriptIndex = 0;
                }


                s = xmlTools.GetXmlNodeAttributeString(scriptnode, "actcode");
                // The comparison is case-sensitive, so for example "acq" gives UNK.
                if (s.Equals("ACQ"))
                {
                    scpt.scriptAction = ScriptActionTypes.ACQ;
                }
                else if (s.Equals("ACQ_NONSYNC"))
                {
                    scpt.scriptAction = ScriptActionTypes.ACQ_NONSYNC;
                }
                else if (s.Equals("ACQ_DATAONLY"))
                {
                    scpt.scriptAction = ScriptActionTypes.ACQ_DATAONLY;
                }
                else if (s.Equals("CFG"))
                {
                    scpt.scriptAction = ScriptActionTypes.CFG;
                }
                else if (s.Equals("BIT"))
                {
                    scpt.scriptAction = ScriptActionTypes.BIT;
                }
                else if (s.Equals("RAW"))
                {
                    scpt.scriptAction = ScriptActionTypes.RAW;
                }
                else if (s.Equals("HI_SPD"))
                {
                    scpt.scriptAction = ScriptActionTypes.HI_SPD;
                }
                else
                {
                    scpt.scriptAction = ScriptActionTypes.UNK;
                }

                XmlNodeList camNodes = scriptnode.SelectNodes("cam");
                // A script without cam children is logged but still stored, and its devices list
                // is not assigned here.
                if ((camNodes == null) || (camNodes.Count == 0))
                {
                    log.LogMessage(null, "Element 'script cam' not found when loading the Configuration.");
                }
                else
                {
                    scpt.devices = new AcquisitionDeviceList();
                    foreach (XmlNode camnode in camNodes)
                    {
                        AcquisitionDevice scptdev = new AcquisitionDevice();
                        scptdev.deviceId = (UInt16)xmlTools.GetXmlNodeAttributeInt32(camnode, "id");
                        // Both sampcode and secs are read as doubles and narrowed to float.
                        scptdev.sampleRate = (float)xmlTools.GetXmlNodeAttributeDouble(camnode, "sampcode");
                        scptdev.sampleSeconds = (float)xmlTools.GetXmlNodeAttributeDouble(camnode, "secs");

                        scpt.devices.Add(scptdev);
                    }
                }

                // Store Script
                obcu.script.Add(scpt);
            }
        }

        /// <summary>
        /// Stores the full outer XML of the first asmcnfg directly under obcu, tag included, or an
        /// empty string when there is none; AssemblyConfig returns this text unchanged.
        /// </summary>
        private void ReadAssemblyConfig(XmlNode obcuNode, OBCU obcu)
        {
            System.Xml.XmlNode asmNode = obcuNode.SelectSingleNode("asmcnfg");
            if (asmNode == null)
            {
                obcu.assemblyConfig = string.Empty;
            }
            else
            {
                obcu.assemblyConfig = asmNode.OuterXml; // store the whole <asmcnfg> node.
            }
        }

        /// <summary>
        /// The tuning set is replaced on every load. The //tuning query starts at the document
        /// root, so tuning elements anywhere in the file are read, not only those under obcu.
        /// </summary>
        private void ReadScriptTuningDictionary(XmlNode obcuNode, OBCU obcu)
        {
            obcu.scriptTuning = new ScriptTuningParameters();

            System.Xml.XmlNodeList tuningNodes = obcuNode.SelectNodes("//tuning");
            if (tuningNodes != null)
            {
                if (tuningNodes.Count > 0)
                {
                    foreach (XmlNode node in tuningNodes)
                    {
                        string key = xmlTools.GetXmlNodeAttributeString(node, "key");
                        string vl = xmlTools.GetXmlNodeAttributeString(node, "val");

                        // Values are kept as text, and GetTuningParameter parses them as booleans
                        // on request.
                        obcu.scriptTuning.Add(key, vl);

                    }
                }
            }
        }

        /// <summary>
        /// Callers pass a non-empty string, because the last character is indexed directly. A
        /// trailing letter is dropped before parsing, then H multiplies by 60 and any other letter
        /// leaves the number unchanged: "2H" gives 120, "30m" gives 30, "45" gives 45 and "2D"
        /// gives 2. Text that fails to parse, such as "abc", gives 0 because TryParse resets its
        /// output.
        /// </summary>
        private UInt32 ExtractPeriodInMinutes(string periodStr)
        {
            UInt32 period = 0;

            string s = Char.IsLetter(periodStr[periodStr.Length - 1]) ? periodStr.Substring(0, periodStr.Length - 1) : periodStr;

            if (UInt32.TryParse(s, out period))
            {
                if (periodStr.EndsWith("M", StringComparison.OrdinalIgnoreCase))
                {
                    // it's in minutes so leave as is
                }
                else if (periodStr.EndsWith("H", StringComparison.OrdinalIgnoreCase))
                {
                    // it's in hours, so multiply by 60 to get minutes
                    period = period * 60;
                }
            }

            return period;
        }

        /// <summary>
        /// Fills obcu.bitParameters with one SensorBitParams for each bitparam whose type is
        /// hs-accel, ls-accel or tach, and ignores all other types.
        /// </summary>
        private void ReadBitConfig(OBCU obcu)
        {
            System.Xml.XmlNode bitNode;

            // This searches the whole loaded document, not just the obcu node.
            System.Xml.XmlNode paramsNode = this.devConfigDoc.SelectSingleNode("//bitparams");
            if (paramsNode == null)
            {
                log.LogMessage(null, "Element 'bitparams' not found when loading the Configuration.");
                return;
            }

            System.Xml.XmlNodeList bitNodes = paramsNode.SelectNodes("bitparam");
            if ((bitNodes == null) || (bitNodes.Count == 0))
            {
                log.LogMessage(null, "Element 'bitparam' not found when loading the Configuration.");
                return;
            }

            obcu.bitParameters = new AllBitParams();

            foreach (XmlNode bitnode in bitNodes)
            {
                SensorBitParams parms = new SensorBitParams();

                OBCU_DeviceType dt;
                string s = xmlTools.GetXmlNodeAttributeString(bitnode, "type");
                if (s.Equals("hs-accel"))
                {
                    dt = OBCU_DeviceType.HS_Accel;
                }
                else if (s.Equals("ls-accel"))
                {
                    dt = OBCU_DeviceType.LS_Accel;
                }
                else if (s.Equals("tach"))
                {
                    dt = OBCU_DeviceType.Tach;
                }
                else
                {
                    dt = OBCU_DeviceType.Unknown;
                }


                if (dt != OBCU_DeviceType.Unknown)
                {

                    bitNode = bitnode.SelectSingleNode("ctrl");
                    string str = xmlTools.GetXmlNodeValueString(bitNode);
                    
                    // skip the 0x from the hex numbers returned from application
                    str = str.Replace("0x", "");
                    // The ctrl text is hexadecimal with an optional 0x prefix, so "0x1F" becomes
                    // "1F" and parses to 31. Text that is not hex throws, which fails the whole
                    // ReadConfig.
                    parms.controlFlags = UInt32.Parse(str, NumberStyles.HexNumber);

                    bitNode = bitnode.SelectSingleNode("filt");
                    parms.filterNet_Tach_Threshold = (float)xmlTools.GetXmlNodeValueDouble(bitNode);

                    bitNode = bitnode.SelectSingleNode("off");
                    parms.accelDcOffsetThreshold = (float)xmlTools.GetXmlNodeValueDouble(bitNode);

                    bitNode = bitnode.SelectSingleNode("rms");
                    parms.accelDcRmsThreshold = (float)xmlTools.GetXmlNodeValueDouble(bitNode);

                    bitNode = bitnode.SelectSingleNode("temp");
                    parms.tempThreshold = (float)xmlTools.GetXmlNodeValueDouble(bitNode);

                    bitNode = bitnode.SelectSingleNode("rpm");
                    parms.tachRPM = (float)xmlTools.GetXmlNodeValueDouble(bitNode);

                    bitNode = bitnode.SelectSingleNode("devcfg");
                    // InnerXml keeps only the contents of devcfg, without its own tag; a bitparam
                    // lacking a devcfg child throws here and fails the load.
                    parms.devCfg = bitNode.InnerXml;


                    // Store these parameters in a structure/dictionary
                    obcu.bitParameters.Add(dt, parms);
                }
            }
        }

        // ///////////////////////////////////////////////////////
        // ACCESSOR METHODS
        // ///////////////////////////////////////////////////////
        public static bool Loaded { get { return loaded; } }

        /// <summary>
        /// Get channel information.
        /// </summary>
        public static void ChannelForDevice(UInt32 devId, out UInt32 obcuChannel, out string pcChannel, out Int32 baudRate)
        {
            // The outputs stay 0, empty and 0 when the device id, or the channel id that device
            // names, is not configured.
            obcuChannel = 0;
            pcChannel = string.Empty;
            baudRate = 0;

            if (thisObcu != null)
            {
                if (thisObcu.device.ContainsKey(devId))
                {
                    OBCU_Device dev = thisObcu.device[devId];

                    if (thisObcu.channel.ContainsKey(dev.channel))
                    {
                        OBCU_Channel ch = thisObcu.channel[dev.channel];

                        obcuChannel = ch.id;
                        pcChannel = ch.address;
                        baudRate = ch.baud;
                    }
                }
            }
        }


        /// <summary>
        /// Get device type.
        /// </summary>
        /// <returns>The device type, or Unknown if the device is not configured.</returns>
        public static OBCU_DeviceType DeviceType(UInt32 devId)
        {
            OBCU_DeviceType dt = OBCU_DeviceType.Unknown;

            if (thisObcu != null)
            {
                if (thisObcu.device.ContainsKey(devId))
                {
                    dt = thisObcu.device[devId].type;
                }
            }

            return dt;
        }

        /// <summary>
        /// Get the list of OBCU scripts to run.
        /// </summary>
        public static AcquisitionScriptList GetAllOBCUCommandScripts()
        {
            // Returns the stored list itself, so every caller shares the same
            // AcquisitionScriptList object.
            AcquisitionScriptList scripts = null;

            if (thisObcu != null)
            {
                scripts = thisObcu.script;
            }

            return scripts;
        }

        /// <summary>
        /// This method gets the analog calibration channels of a device.
        /// </summary>
        public static List<AnalogCalibrationChannel> GetAnalogCalibrationConfig(int devid)
        {
            
            // An unknown id, including the control id 0xFF00, makes the dictionary indexer throw
            // KeyNotFoundException.
            return ObcuDeviceConfiguration.AnalogCalibrationConfigurations[devid];
        }


        public static string AssemblyName
        {
            get 
            {
                string s = string.Empty;
                if (thisObcu != null)
                {
                    s = thisObcu.acTypeName;
                }
                return s;
            }
        }

        public static string AssemblyVersion
        {
            get
            {
                string s = string.Empty;
                if (thisObcu != null)
                {
                    s = thisObcu.acVersion;
                }
                return s;
            }
        }


        public static List<UInt16> RegimeFlags(UInt32 devId)
        {
            // Parses each stored acqcfg string back into XML and collects its fg attribute.
            // Entries without a valid 16-bit fg are skipped, so the result can be shorter than
            // acqconfig but keeps its order.
            List<UInt16> flags = new List<UInt16>();
            if (thisObcu != null)
            {
                if (thisObcu.device.ContainsKey(devId))
                {
                    OBCU_Device dev = thisObcu.device[devId];

                    for (int ii = 0; ii < dev.acqconfig.Count; ii++)
                    {
                        string cfg = dev.acqconfig[ii];
                        XmlDocument xmlDocCfg = instance.xmlTools.XML_LoadDocumentFromString(cfg);
                        XmlNode acqcfgNode = xmlDocCfg.SelectSingleNode("//acqcfg");
                        if (acqcfgNode != null)
                        {
                            // get parameters
                            string regimeFlags = instance.xmlTools.GetXmlNodeAttributeString(acqcfgNode, "fg");
                            UInt16 rf = 0;
                            if (UInt16.TryParse(regimeFlags, out rf))
                            {
                                flags.Add(rf);
                            }
                        } // acqcfg Node
                    }
                }
            }

            return flags;
        }

        public static string DeviceConfig(UInt32 devId, UInt16 regimeFlags)
        {
            string cfg = string.Empty;

            if (thisObcu != null)
            {
                if (thisObcu.device.ContainsKey(devId))
                {
                    OBCU_Device dev = thisObcu.device[devId];

                    // Flags 0 pick the first acqcfg, or null when the device has none. Otherwise
                    // the first entry whose text contains fg="N" is chosen; for example, flags 3
                    // match fg="3" but not fg="13". When nothing matches, the loop ends on the
                    // last entry and returns it, and an unknown device gives an empty string.
                    if (regimeFlags == 0)
                    {
                        cfg = dev.acqconfig.FirstOrDefault();
                    }
                    else
                    {
                        for (int ii = 0; ii < dev.acqconfig.Count; ii++)
                        {
                            cfg = dev.acqconfig[ii];
                            if (cfg.Contains(string.Format("fg=\"{0}\"", regimeFlags)))
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return cfg;
        }

        public static string DeviceAssemblyConfig(UInt32 devId, UInt16 regimeFlags)
        {
            string asmcfg = string.Empty;

            if (thisObcu != null)
            {
                if (thisObcu.device.ContainsKey(devId))
                {
                    OBCU_Device dev = thisObcu.device[devId];

                    // Uses the same selection rules as DeviceConfig, applied to the asmcnfg
                    // strings.
                    if (regimeFlags == 0)
                    {
                        asmcfg = dev.asmconfig.FirstOrDefault();
                    }
                    else
                    {
                        for (int ii = 0; ii < dev.asmconfig.Count; ii++)
                        {
                            asmcfg = dev.asmconfig[ii];
                            if (asmcfg.Contains(string.Format("fg=\"{0}\"", regimeFlags)))
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return asmcfg;
        }

        public static string AssemblyConfig()
        {
            string asmcfg = string.Empty;

            if (thisObcu != null)
            {
                asmcfg = thisObcu.assemblyConfig;
                
            }

            return asmcfg;
        }

        public static List<OBCU_Device> GetDevices()
        {
            List<OBCU_Device> devices = null;

            if (thisObcu != null)
            {
                // Returns a new list in ascending id order that includes the OBCU Control entry;
                // the device objects in it are the stored ones.
                devices = thisObcu.device.Values.ToList<OBCU_Device>();
            }

            return devices;
        }

        public static List<ushort> GetDeviceIds()
        {
            List<ushort> devices = new List<ushort>();

            if (thisObcu != null)
            {
                // Keys are cast to 16 bits; the result is in ascending order and includes 0xFF00.
                foreach (UInt32 devid in thisObcu.device.Keys)
                {
                    devices.Add((ushort)devid);
                }
            }

            return devices;
        }

        public static List<ushort> GetChannelDevices(int channel)
        {
            List<ushort> devices = new List<ushort>();

            if (thisObcu != null)
            {
                // Returns a copy of the ids recorded for channel 1, 2 or 3, in cam order; any
                // other channel number gives an empty list.
                if (channel == 1)
                {
                    foreach (UInt16 devid in ObcuDeviceConfiguration.channel1_devices)
                    {
                        {
                            devices.Add(devid);
                        }
                    }
                }
                else if (channel == 2)
                {
                    foreach (UInt16 devid in ObcuDeviceConfiguration.channel2_devices)
                    {
                        {
                            devices.Add(devid);
                        }
                    }
                }
                else if (channel == 3)
                {
                    foreach (UInt16 devid in ObcuDeviceConfiguration.channel3_devices)
                    {
                        {
                            devices.Add(devid);
                        }
                    }
                }
            }

            return devices;
        }

        public static bool GetTuningParameter(string name, bool defaultValue)
        {
            bool b = defaultValue;

            if (thisObcu != null)
            {
                if (thisObcu.scriptTuning.ContainsKey(name))
                {
                    // bool.TryParse accepts true or false in any letter case; a value such as
                    // "yes" or "1" falls back to defaultValue, as does a missing key.
                    if (!bool.TryParse(thisObcu.scriptTuning[name], out b))
                    {
                        b = defaultValue;
                    }
                }
            }

            return b;
        }

        public static SensorBitParams GetBitParamsForSensor(OBCU_DeviceType sensorType)
        {
            SensorBitParams p = null;

            // Returns null for any sensor type without a parsed bitparam, which covers every type
            // other than HS_Accel, LS_Accel and Tach.
            if (thisObcu.bitParameters.ContainsKey(sensorType))
            {
                p = thisObcu.bitParameters[sensorType];
            }

            return p;
        }



        // Store the device ids that depend on the particular channel.
        private static Dictionary<int, List<AnalogCalibrationChannel>> AnalogCalibrationConfigurations = new Dictionary<int, List<AnalogCalibrationChannel>>();
        /// <summary>
        /// ReadDeviceList fills these, and ReadConfig clears them on each successful load, the same
        /// lifetime as AnalogCalibrationConfigurations.
        /// </summary>
        private static List<UInt16> channel1_devices = new List<UInt16>();
        private static List<UInt16> channel2_devices = new List<UInt16>();
        private static List<UInt16> channel3_devices = new List<UInt16>();
    }

}
