using System;
using System.Collections.Generic;
using System.Xml;
using HUMS.Common;
using HUMS.ErrorLog;
using HUMS.AppConfiguration;

namespace HUMS.Configuration
{
    /// <summary>
    /// Maps display names to device config file names read from HUMS_OBCUConfigMap.xml under
    /// Config.ConfigPath.
    /// </summary>
    public class OBCUDeviceConfigSelect{
        /// <summary>
        /// Utility class for parsing and interpreting xml OBCU Config files.
        /// </summary>
        private XML_Utility xmlTools = new XML_Utility();

        /// <summary>
        /// Error logging class...
        /// Use it by first going to the assembly reference manager and
        /// add a reference to the HUMS_ErrorLog class.
        /// </summary>
        private HUMS_ErrorLog log = new HUMS_ErrorLog();

        /// <summary>
        /// Configuration Map document...
        /// </summary>
        private XmlDocument configMapDoc;

        /// <summary>
        /// Configuration Listing of Display Names
        /// associated with file names
        /// </summary>
        private SortedList<string, string> configMap = new SortedList<string, string>();

        /// <summary>
        /// Path to the desired OBCU Configuration Map.
        /// </summary>
        private static string path = (Config.ConfigPath) + "HUMS_OBCUConfigMap.xml";

        /// <summary>
        /// A flag variable indicating that the OBCU Device Configuration data has been loaded.
        /// </summary>
        private bool loaded = false;

        /// <summary>
        /// After a successful load this returns true without rereading the file. After a failure
        /// each call tries the file again.
        /// </summary>
        public bool DeviceConfigMapInit() //added as safeguard against possibility previous attempt where populating drop down failed.
        {
            LoadConfigMap();
            return loaded;
        }
        
        /// <summary>
        /// Loads the Configuration Map and pass it off to be processed for use
        /// </summary>
        private void LoadConfigMap()
        {
            // Fail-safe to handle exceptions...
            try
            {
                // Prevent unnecessary re-loading of data.
                if (loaded == false)
                {
                    // Load the Configuration...
                    try
                    {
                        // The path is fixed when the type is first used, so later changes to the
                        // configpath setting are not seen. A missing configpath key makes that
                        // type initialization throw.
                        configMapDoc = xmlTools.XML_LoadDocumentFromFile(path);
                        if (configMapDoc != null)
                        {
                            loaded = true;
                        }
                    }
                    catch (Exception err)
                    {
                        loaded = false;
                        // Only the log records a load failure. Callers see it only as a false
                        // return from DeviceConfigMapInit.
                        log.LogMessage(err, "Error loading the Config Map file {0}.", path);
                    }

                    // Is the Module data loaded yet?  If so, pass the doc along to be read
                    // and loaded into the proper SortedList
                    if (loaded == true)
                    {
                        // loaded is set before reading, so a file with no mapitem elements leaves
                        // loaded true with an empty map.
                        ReadConfigMap();
                    }
                }
            }
            catch (Exception err)
            {
                loaded = false;
                log.LogMessage(err, "Error loading the Config Map file  {0}.", path);
            }
        }

        /// <summary>
        /// Read and store configuration map elements in the configMap 
        /// Sorted list with the display name being the key and the 
        /// file name being the Value.
        /// </summary>
        private void ReadConfigMap()
        {
            // Find the appropriate Configuration Map node using the node name.
            // Select all the OBCU 'mapitem' instances in the XmlDocument.
            XmlNode cfgmap = configMapDoc.SelectSingleNode("obcucfgmap");
            XmlNodeList items = null;
            if (cfgmap != null){
                // Only mapitem children directly under the obcucfgmap root are read.
                items = cfgmap.SelectNodes("mapitem");
                // If no mapitem instances are found notify, log as error and return.
                // This is not a process that would accept broken or incomplete configuration.
                if (items == null || items.Count == 0)
                {
                    log.LogMessage(null, "Element 'mapitem' not found when loading the Configuration Map.");
                    return;
                }

            }

            // Iterate on all 'mapitem' instances processing the attributes and values
            // and storing the results...
            configMap = new SortedList<string, string>();
            foreach (XmlNode item in items)
            {
                string displayName = string.Empty;
                string fileName = string.Empty;

                displayName = xmlTools.GetXmlNodeAttributeString(item, "display");
                fileName = xmlTools.GetXmlNodeAttributeString(item, "file");
                
                // A repeated display name makes Add throw, and the outer catch in LoadConfigMap
                // then clears loaded. Items missing the display attribute all use the empty key,
                // so a second one collides.
                configMap.Add(displayName, fileName);
            }
        }
        
        /// <summary>
        /// Fills a List of Strings with the Display Names for each configuration map element.
        /// </summary>
        /// <returns>List<string></returns>
        public List<string> GetDisplayNames()
        {
            List<string> displays = new List<string>();
            // Before a successful load this returns an empty list, never null.
            if (loaded)
            {
                // Names come back in the list's sorted key order, not the order they appear in the
                // file.
                foreach (string element in configMap.Keys)
                {
                    displays.Add(element);
                }
            }
            return displays;
        }
        
        /// <summary>
        /// Retrieves the fileName using the display name...
        /// </summary>
        /// <param name="displayName"></param>
        /// <returns></returns>
        public string GetFileName(string displayName)
        {
            // Unknown names return an empty string. This works before loading too, because
            // configMap starts empty.
            if (configMap.ContainsKey(displayName))
            {
                return configMap[displayName];
            }
            else
                return string.Empty;

        }


    }
}
