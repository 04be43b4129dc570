using System;
using System.IO;
using System.Xml;
using HUMS.Configuration;
using HUMS.AppConfiguration;
using HUMS.ErrorLog;
using HUMS.ObcuEvents;
using HUMS.Common;

namespace HUMS.ObcuCommand
{
    /// <summary>
    /// This class process the raw data acquired from HSSU for calculation of tuning factor.
    /// </summary>
    public class Hssu_calibration
    {
        CommandProgressReporter _progress = null;

        private double tuningFactor;
        static HUMS.ErrorLog.HUMS_ErrorLog log = new HUMS_ErrorLog(); 
        private HSSUCalErrorCode hssCalErrorCode = HSSUCalErrorCode.NoError;

        /// <summary>
        /// Implements required properties for this class
        /// </summary>

        public CommandProgressReporter Progress
        {
            get { return _progress; }
            set { _progress = value; }
        }

        void ReportProgress(string msg) { if (_progress != null) _progress.ReportProgress(msg); }


        /// <summary>
        /// Returns the calculated tuning factor
        /// </summary>
        /// <returns></returns>
        public double GetTuningFactor()
        {
            return tuningFactor;
        }

        /// <summary>
        /// Returns the error code in the class
        /// </summary>
        /// <returns></returns>
        public HSSUCalErrorCode GetHssuCalibrationErrorCode()
        {
            return hssCalErrorCode; 
        }

        /// <summary>
        /// This method and the methods it calls are to calculate the tuning factor
        /// can throw an exception which needs to be handled by the caller.
        /// </summary>
        /// <param name="upTemp"> temperature of the hssu in up orientation</param>
        /// <param name="downTemp">temperature of the hssu in down orientation</param>
        /// <param name="checkOrientation">flag to check if the hssu is placed in vertical up orientation and vertical down orientation
        /// </param>
        public void ProcessFiles(float upTemp,float downTemp, bool checkOrientation)
        {
            string filepath1,filepath2;
            // Stays 1 unless half the mean difference is under 0.1 in magnitude, so larger offsets
            // give a tuning factor of 1.
            double multiplier = 1;  // scale multiplier applied to tuningfactor
            filepath1 = RawDataResult.GetCreatedHSSUpFileName();
            filepath2 = RawDataResult.GetCreatedHSSDownFileName();

            // Both files must come from an earlier acquisition. The error code is set before
            // throwing, so a caller that catches can still read the cause.
            if(filepath1 == null || filepath2 == null)
            {
                hssCalErrorCode = HSSUCalErrorCode.DataFileMissing;
                throw new ArgumentException(" data files are missing; perform data acquisition to calculate Tuning Factor. ");
            }
            
            //Read the XML file data into a string & get the SR and Data values
            string readdata = File.ReadAllText(filepath1);
            double SR_UP = GetSRValue(readdata);
            double[] UPData = GetDataValues(readdata);

            string readdata1 = File.ReadAllText(filepath2);
            double SR_DOWN = GetSRValue(readdata1);
            double[] DOWNData = GetDataValues(readdata1);
            
            //check if the two files taken have same Sample Rate;throw exception if not.
            CompareSRValue(SR_UP,SR_DOWN);
            
            // discard the file paths and filenames before continuing the process
            filepath2 = null;
            filepath1 = null;

            //obtain mean value of the log data in up direction
            double Mean_UP = CalculateMean(UPData);

            //obtaun mean value of the log data in down direction
            double Mean_DOWN = CalculateMean(DOWNData);

            if (checkOrientation)
            {
                // The up mean must exceed the down mean. Otherwise only the error code is set:
                // nothing is thrown and tuningFactor keeps its previous value.
                if (Mean_UP > Mean_DOWN)
                {
                    //find the difference between the data points in up and down orientation
                    double[] DifferenceVal = CalculateDifference(UPData, DOWNData);
                    //mean of the difference between data points
                    double Diff_Mean = CalculateMean(DifferenceVal);
                    double ValDivby2 = Diff_Mean / 2;

                    if (Math.Abs(ValDivby2) < 0.1)
                    {
                        // Example: Diff_Mean 0.1 gives ValDivby2 0.05 and a multiplier of 20. A
                        // Diff_Mean of exactly 0 gives 1/0, which is positive infinity.
                        multiplier = Math.Abs(1 / ValDivby2);
                    }
                    //setting parameters in the class properties
                    tuningFactor = multiplier;
                }
                else
                {
                    hssCalErrorCode = HSSUCalErrorCode.IncorrectOrientation;
                }
            }
            else
            {
                //find the difference between the data points in up and down orientation
                double[] DifferenceVal = CalculateDifference(UPData, DOWNData);
                //mean of the difference between data points
                double Diff_Mean = CalculateMean(DifferenceVal);
                double ValDivby2 = Diff_Mean / 2;
                // Same formula as the checked branch, applied without the orientation test.
                if (System.Math.Abs(ValDivby2) < 0.1)
                {
                    multiplier = Math.Abs(1 / ValDivby2);
                }
                //setting parameters in the class properties
                tuningFactor = multiplier;
            }
        }


        /// <summary>
        /// Extracts the sample rate from the XML log data of a file
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        private static double GetSRValue(string xml)
        {
            // Load the Device Data XML file into an XML Document
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xml);

            // Find the <sr> (Sample Rate) tag
            XmlNode nodeSampleRate = xmlDocument.SelectSingleNode("//humsraw/sr");
            // extract the sample rate
            return Convert.ToDouble(nodeSampleRate.InnerText);
        }

        private void CompareSRValue(double SR_UP, double SR_DOWN)
        {
            // Exact floating-point equality, so the two rates must parse to the very same double.
            if(SR_UP != SR_DOWN )
            {
                hssCalErrorCode = HSSUCalErrorCode.SRValueMismatch;
                throw new ArgumentException("Sample Rate values are different. check the selected files");
            }
        }

        private double[] GetDataValues(string xml)
        {
            // Load the Device Data XML file into an XML Document
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xml);
            // Find the <data> nodes 
            XmlNodeList dataNodes = xmlDocument.SelectNodes("//humsraw/data");

            // Only the first <data> node is used. Values are one per line. A blank line makes
            // double.Parse throw, and parsing follows the current culture's decimal separator.
            string DataStr = dataNodes[0].InnerText;
            string[] DataSplit = DataStr.Trim().Split(new Char[] { '\n' });
            double[] DataValues = Array.ConvertAll(DataSplit, new Converter<string, double>(double.Parse));

            return (DataValues);
        }

        private double[] CalculateDifference(double[] array1, double[] array2)
        {
            // Samples are paired by index, so both files need the same count. The error code is
            // set before throwing.
            if (array1.Length != array2.Length)
            {
                hssCalErrorCode = HSSUCalErrorCode.SampleCountMismatch;
                throw new ArgumentException("Sample count mismatch, check the selected files");
            }
                double[] resultarray = new double[array1.Length];
            for(int i = 0; i < array1.Length; ++i)
            {
                resultarray[i] = array1[i] - array2[i];
            }
            return resultarray;
        }

        private static double CalculateMean(double[] array)
        {
            double result = 0;
            for(int i =0; i < array.Length; ++i)
            {
                result += array[i];
            }
            // An empty array gives 0/0, which is NaN.
            return result/array.Length;
        }
    }
}
