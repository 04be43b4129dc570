/*
 * Reads settings from the app configuration file's appSettings section on every property access,
 * with nothing cached. Path settings go through environment-variable expansion, so a value such as
 * %ProgramData%\x resolves to that machine's folder.
 */
namespace HUMS.AppConfiguration
{
    public class Config
    {
        private const string versionNumber = "Version : Rel : 2026.01.01";

        public static string VersionNumber { get { return versionNumber; } }     

        /// <summary>
        /// True only when "uses3" parses as the integer 1, so "01" counts; "0", "true", a
        /// non-number or a missing key all give false.
        /// </summary>
        public static bool UseS3Storage
        {
            get
            {
                int useS3 = 0;               
                if (int.TryParse(System.Configuration.ConfigurationManager.AppSettings["uses3"], out useS3))
                    return (useS3 == 1);
                else
                    return false;
            }
        }

        /// <summary>
        /// A missing "configpath" key yields null, which makes ExpandEnvironmentVariables throw
        /// ArgumentNullException; every path property below behaves the same way.
        /// </summary>
        public static string ConfigPath { get {
            return System.Environment.ExpandEnvironmentVariables(System.Configuration.ConfigurationManager.AppSettings["configpath"]);
            } }

        public static string DataFilePath
        {
            get
            {
                return System.Environment.ExpandEnvironmentVariables(System.Configuration.ConfigurationManager.AppSettings["datafilepath"]);
            }
        }

        public static string ControlFilePath
        {
            get
            {
                return System.Environment.ExpandEnvironmentVariables(System.Configuration.ConfigurationManager.AppSettings["controlfilepath"]);
            }
        }
        public static string ObcuDeviceConfigPath
        {
            get
            {
                return System.Environment.ExpandEnvironmentVariables(System.Configuration.ConfigurationManager.AppSettings["obcuconfigpath"]);
            }
        }
        /// <summary>
        /// Returned exactly as stored, without expansion, and null when the key is absent.
        /// </summary>
        public static string SecurityPin
        {
            get
            {
                return System.Configuration.ConfigurationManager.AppSettings["securitypin"];
            }
        }
        public static string HwConfigPath
        {
            get
            {
                return System.Environment.ExpandEnvironmentVariables(System.Configuration.ConfigurationManager.AppSettings["hwconfigpath"]);
            }
        }
    }
}
