/*
 * Appends the standard identification block of fleet, asset, assembly name and device serial
 * number to a StringBuilder. The raw-data and analysis result writers use it as the file header,
 * and optime and regime are always written as the literal 0.
 */
using HUMS.Configuration;
using HUMS.Common;
using System.Text;

namespace HUMS.ObcuCommand
{
    public class IdentResult
    {
        public static void WriteStdIdent(ref StringBuilder resultString)
        {
            resultString.AppendLine("<ident>");

            resultString.Append("<fleet>");
            // The site and location names go through SecurityElement.Escape so that characters
            // such as '<' or '&' stay valid XML, while the assembly name and serial number are
            // appended unescaped.
            resultString.Append(System.Security.SecurityElement.Escape(ObcuIdentityConfiguration.SiteName));
            resultString.AppendLine("</fleet>");

            resultString.Append("<asset>");
            resultString.Append(System.Security.SecurityElement.Escape(ObcuIdentityConfiguration.LocationName));
            resultString.AppendLine("</asset>");

            resultString.Append("<assembly>");
            resultString.Append(ObcuDeviceConfiguration.AssemblyName);
            resultString.AppendLine("</assembly>");

            resultString.Append("<obcusn>");
            resultString.Append(ObcuSerialNumberConfiguration.SerialNumber);
            resultString.AppendLine("</obcusn>");

            resultString.Append("<optime>");
            resultString.Append("0");
            resultString.AppendLine("</optime>");

            resultString.Append("<regime>");
            resultString.Append("0");
            resultString.AppendLine("</regime>");

            resultString.AppendLine("</ident>");
        }
    }
}
