namespace HUMS.Common
{
    public class CommonStrings
    {
        public static string CopyrightText
        {
            get { return "Copyright 2011 by Contoso Systems Ltd."; }
        }

        public static string XmlHeaderTag
        {
            // The declaration states UTF-8, so text written after it must actually be encoded as
            // UTF-8 to match.
            get { return "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>"; }
        }

        public static string AnalysisFilePrefix
        {
            get { return "CI"; }
        }

        public static string AnalysisOpenTag
        {
            get { return "<humscis>"; }
        }

        public static string RawFilePrefix
        {
            get { return "RAW"; }
        }

        public static string TachFilePrefix
        {
            get { return "TACH"; }
        }

        public static string BitFilePrefix
        {
            get { return "BIT"; }
        }

        /// <summary>
        /// The suffixes already carry the ".xml" extension, while the prefixes above carry no
        /// separator or extension.
        /// </summary>
        public static string LogFileSuffix
        {
            get { return "log.xml"; }
        }

        public static string IdentFileSuffix
        {
            get { return "ident.xml"; }
        }
    }
}
