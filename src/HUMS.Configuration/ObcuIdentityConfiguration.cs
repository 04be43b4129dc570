/*
 * Keeps one site-and-location identity in memory and stores it as an XML file in the configuration
 * directory. The type's initializers run before any of its static fields is first read, and they
 * create the singleton, whose constructor deserializes the file through load. When the file is
 * missing or unreadable, the error is logged and an empty identity is used, so ident is never null
 * afterwards. Add replaces the identity and rewrites the whole file through store, while the
 * SiteName and LocationName setters change only the in-memory copy.
 */
using System;
using System.Xml;
using System.IO;
using System.Xml.Serialization;

using HUMS.ErrorLog;
using HUMS.Common;

namespace HUMS.Configuration
{
    // =========================================================================
    //
    // =========================================================================
    [XmlRoot("obcuident")]
    public class ObcuIdentity
    {
        /// <summary>
        /// Both fields are written as attributes on the obcuident root element.
        /// </summary>
        [XmlAttribute]
        public string site;

        [XmlAttribute]
        public string location;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor; attributes missing from the file
        /// keep these empty strings.
        /// </summary>
        public ObcuIdentity()
        {
            site = string.Empty;
            location = string.Empty;
        }

        public ObcuIdentity(string site, string location)
        {
            this.site = site;
            this.location = location;
        }
        public override string ToString()
        {
            // For example, site "North" and location "Bay 2" give "North : Bay 2".
            return site + " : " + location;
        }
    }

    public sealed class ObcuIdentityConfiguration
    {
        /// <summary>
        /// Built once at type initialization, so a later change to ConfigPath does not move this
        /// file.
        /// </summary>
        private static string path = AppConfiguration.Config.ConfigPath + @"HUMS_ObcuIdentConfig.xml";
        private static ObcuIdentity ident = null;

        private HUMS_ErrorLog log = new HUMS_ErrorLog();

        private ObcuIdentityConfiguration()
        {
            load();
        }

        private static readonly ObcuIdentityConfiguration instance = new ObcuIdentityConfiguration();

        public static ObcuIdentityConfiguration Instance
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
        /// Copies the two fields so later changes to newIdent do not reach the stored identity,
        /// then overwrites the file; write errors are logged, not thrown.
        /// </summary>
        public static void Add(ObcuIdentity newIdent)
        {
            // create new identity.
            ident = new ObcuIdentity(newIdent.site, newIdent.location);

            // update identity file
            store();
        }

        public static string SiteName
        {
            get { return ident.site; }
            set { ident.site = value; }
        }

        public static string LocationName
        {
            get { return ident.location; }
            set { ident.location = value; }
        }
        public static string FullName
        {
            get { return ident.ToString(); }
        }

        public static string FileFriendlyName
        {
            get
            {
                // For example, site "North" and location "Bay 2" give "north_bay 2" before
                // MakeValidFileName is applied.
                string file = ident.site.ToLower() + "_" + ident.location.ToLower();

                file = StringUtilities.MakeValidFileName(file);

                return file;
            }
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
                    XmlSerializer ser = new XmlSerializer(typeof(ObcuIdentity));
                    ser.Serialize(writer, ident);
                    writer.Close();
                }
            }
            catch (Exception xx)
            {
                instance.log.LogMessage(xx, "Error writing the XML configuration file {0}.", path);
            }
        }

        private void load()
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    XmlSerializer ser = new XmlSerializer(typeof(ObcuIdentity));
                    ident = (ObcuIdentity)ser.Deserialize(fs);
                    fs.Close();
                }
            }
            catch (Exception xx)
            {
                log.LogMessage(xx, "Error loading the XML command file {0}.", path);

            }
            finally
            {
                // Runs whether or not deserialization threw, so a failed load still leaves an
                // empty identity in place.
                if (ident == null)
                {
                    ident = new ObcuIdentity(string.Empty, string.Empty);
                }
            }
        }


    }
}
