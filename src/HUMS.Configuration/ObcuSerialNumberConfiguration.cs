/*
 * Keeps one serial number in memory and stores it as a small XML file in the configuration
 * directory. The singleton's constructor loads the file when the type is initialized. A missing or
 * unreadable file is logged and replaced by an empty serial number, so SerialNumber always has an
 * object to read. Add replaces the value and rewrites the file through store, which logs failures
 * instead of throwing them.
 */
using System;
using System.Xml;
using System.IO;
using System.Xml.Serialization;

using HUMS.ErrorLog;

namespace HUMS.Configuration
{
    // =========================================================================
    //
    // =========================================================================
    [XmlRoot("ldcsn")]
    public class ObcuSerialNumber
    {
        /// <summary>
        /// Written as the serialNumber attribute of the ldcsn root element; when the attribute is
        /// absent, the parameterless constructor's empty string remains.
        /// </summary>
        [XmlAttribute]
        public string serialNumber;
        public ObcuSerialNumber()
        {
            serialNumber = string.Empty;
        }

        public ObcuSerialNumber(string serialNumber)
        {
            this.serialNumber = serialNumber;
        }

        public override string ToString()
        {
            return serialNumber;
        }
    }

    public sealed class ObcuSerialNumberConfiguration
    {
        /// <summary>
        /// Built once at type initialization, so a later change to ConfigPath does not move this
        /// file.
        /// </summary>
        private static string path = AppConfiguration.Config.ConfigPath + @"HUMS_ObcuSnConfig.xml";
        private static ObcuSerialNumber sn = null;

        private HUMS_ErrorLog log = new HUMS_ErrorLog();

        private ObcuSerialNumberConfiguration()
        {
            load();
        }

        private static readonly ObcuSerialNumberConfiguration instance = new ObcuSerialNumberConfiguration();

        public static ObcuSerialNumberConfiguration Instance
        {
            get
            {
                return instance;
            }
        }

        public static string FileName
        {
            get
            {
                return path;
            }
        }

        /// <summary>
        /// Copies the text into a new object before writing, so the caller's instance stays
        /// separate from the stored one.
        /// </summary>
        public static void Add(ObcuSerialNumber newSn)
        {
            // create new serial number.
            sn = new ObcuSerialNumber(newSn.serialNumber);

            // update SN file
            store();
        }

        public static string SerialNumber
        {
            get { return sn.serialNumber; }
        }


        // -----------------------------------------------
        //  Instance methods
        // -----------------------------------------------
        private static void store()
        {
            try
            {
                // FileMode.Create truncates any existing file, and FileShare.None blocks other
                // access while writing.
                using (var fsOut = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    TextWriter writer = new StreamWriter(fsOut);
                    XmlSerializer ser = new XmlSerializer(typeof(ObcuSerialNumber));
                    ser.Serialize(writer, sn);
                    writer.Close();
                }
            }
            catch (Exception xx)
            {
                instance.log.LogMessage(xx, "Error writing XML configuration file {0}.", path);
            }
        }

        private void load()
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    XmlSerializer ser = new XmlSerializer(typeof(ObcuSerialNumber));
                    sn = (ObcuSerialNumber)ser.Deserialize(fs);
                    fs.Close();
                }
            }
            catch (Exception xx)
            {
                log.LogMessage(xx, "Error loading the XML command file {0}.", path);

            }
            finally
            {
                // Runs after any load failure, leaving an empty serial number rather than null.
                if (sn == null)
                {
                    sn = new ObcuSerialNumber();
                }
            }
        }


    }
}
