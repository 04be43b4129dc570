using System;

using System.Collections.Generic;
using System.Collections;
using HUMS.Common;
using HUMS.ErrorLog;

namespace HUMS.Configuration
{
   /* ----------------------------------------------------- */
   /// <summary>
   /// OBCU Configuration as defined by the interaction 
   /// document rev C
   /// </summary>
   public class OBCU_Device
   {
      #region Public Fields
      /// <summary>
      /// camera id number
      /// </summary>
      public UInt16 id;
      /// <summary>
      /// Device type defined by the OBCU_DeviceType enum
      /// </summary>
      public OBCU_DeviceType type;
      /// <summary>
      /// Device description
      /// </summary>
      public string desc;
      /// <summary>
      /// Device channel id
      /// </summary>
      public uint channel;
      /// <summary>
      /// device specific acquisition configuration
      /// </summary>
      public List<string> acqconfig = new List<string>();
      /// <summary>
      /// device specific assembly config name
      /// </summary>
      public List<string> asmconfig = new List<string>();

      /// <summary>
      /// converts object to string
      /// </summary>
      /// <returns> description </returns>
      public override string ToString() {
         // Used wherever the device is shown as text. Example: desc "Gearbox" with id 3 gives
         // "Gearbox ( CAM ID : 3 )". A null desc adds nothing, because string concatenation treats
         // null as empty.
         return desc + " ( CAM ID : " + id.ToString()+" )";
      }
      #endregion
   }

   /* ----------------------------------------------------- */
   /// <summary>
   /// OBCU Channel configuration structure defined as part of the
   /// OBCU Configuration.
   /// </summary>
   public class OBCU_Channel
   {
      #region Public Fields

      /// <summary>
      /// Channel ID Number
      /// </summary>
      public uint id;
      /// <summary>
      /// Channel address. NOTE: it can be like tcp:203.0.113.1:6343
      /// </summary>
      public string address;
      /// <summary>
      /// the channel baudrate
      /// </summary>
      public int baud;
      /// <summary>
      /// the channel type
      /// </summary>
      public OBCU_ChannelType chType;
      #endregion
   }

   /* ----------------------------------------------------- */
   /// <summary>
   /// An acquisition script action - read from the OBCU Configuration;
   /// </summary>
   public class AcquisitionScript
   {
      #region Public Fields
      /// <summary>
      /// Script action type
      /// </summary>
      public ScriptActionTypes scriptAction;

      /// <summary>
      /// The index of the script as it occurs in the process
      /// </summary>
      public int scriptIndex;

      /// <summary>
      /// The period designation of script
      /// </summary>
      public uint period;

      /// <summary>
      /// The channel of communication associated with the script.
      /// </summary>
      public uint channel;

      /// <summary>
      /// The initialize flag.  This tells the acquisition software
      /// if the script must be reset prior to running the next time.
      /// </summary>
      public bool init;

      /// <summary>
      /// The script control flags specifying how the script is to
      /// operate (Refer to the ISD uAcqControlFlags designation for
      /// additional information).
      /// </summary>
      public ushort flags;

      /// <summary>
      /// The description of the script.
      /// </summary>
      public string desc;

      /// <summary>
      /// The prerequisite script index. Identifies a prerequisite
      ///                command/script that that needs processing before the analyzer can do its duties.
      /// </summary>
      public int prerequisiteScriptIndex;

      /// <summary>
      /// List of the devices to use for the script...
      /// </summary>
      public AcquisitionDeviceList devices;
      /// <summary>
      /// Converts object to readable string
      /// </summary>
      /// <returns> description </returns>
      public override string ToString() {
         // Returns desc unchanged, so the result is null when no description was set.
         return desc;
      }

      #endregion
   }

   /* ----------------------------------------------------- */
   /// <summary>
   /// Contains the channel and script information for a particular sensor
   /// </summary>
   public class AcquisitionDevice
   {
      #region Public Fields
      /// <summary>
      /// device id number
      /// </summary>
      public uint deviceId;

      /// <summary>
      /// sample rate assigned to the device
      /// </summary>
      public float sampleRate;

      /// <summary>
      /// number of seconds assigned to this device
      /// </summary>
      public float sampleSeconds;
      #endregion
   }

   /* ----------------------------------------------------- */
   /// <summary>
   /// Acquisition device list
   /// User List in case we want to have methods to access
   /// the information
   /// </summary>
   public class AcquisitionDeviceList: List<AcquisitionDevice>
   {
      #region constructor
      /// <summary>
      /// device list for use with acquisition scripts
      /// Configuration is for each device type
      /// </summary>
      public AcquisitionDeviceList()
      {
      }
      #endregion
   }

   /* ----------------------------------------------------- */
   /// <summary>
   /// The structure of the calibration channels stored as part of the
   /// OBCU Configuration.
   /// </summary>
   public class AnalogCalibrationChannel
   {
      #region Public Fields
      /// <summary>
      /// Generator state channel number
      /// </summary>
      public UInt16 generatorChannel;

      /// <summary>
      /// The input signal units value (scaled)
      /// </summary>
      public UInt32 inputValue;

      /// <summary>
      /// The input signal units type(xml)
      /// </summary>
      public InputSignalType type;

      /// <summary>
      /// The text description (xml)
      /// </summary>
      public string description;
      /// <summary>
      /// converts object to string
      /// </summary>
      /// <returns> description </returns>
      public override string ToString() {
         // Returns description unchanged, so the result is null when it was never set.
         return description;
      }
      #endregion
   }

   /* ----------------------------------------------------- */
   /// <summary>
   /// Script List
   /// User List in case we want to have methods to access
   /// the information
   /// </summary>
   public class AcquisitionScriptList : List<AcquisitionScript>
   {
      #region Public Fields
      /// <summary>
      /// script list
      /// </summary>
      public AcquisitionScriptList()
      {
      }
      #endregion
   }

   /* ----------------------------------------------------- */
   /// <summary>
   /// script tuning parameters
   /// User Dictionary in case we want to have methods to access
   /// the information
   /// </summary>
   public class ScriptTuningParameters : Dictionary<string, string>
   {
      #region Public Fields
      /// <summary>
      /// blank space for all the input parameters
      /// </summary>
      public ScriptTuningParameters() {
      }
      #endregion
   }

   /* ----------------------------------------------------- */
   /// <summary>
   /// sensor bit parameters
   /// </summary>
   public class SensorBitParams
   {
      #region Public Fields
      /// <summary>
      /// control flags used to control bit test
      /// </summary>
      public UInt32 controlFlags;
      /// <summary>
      /// net tach threshold
      /// </summary>
      public float filterNet_Tach_Threshold;
      /// <summary>
      /// dc offset threshold
      /// </summary>
      public float accelDcOffsetThreshold;
      /// <summary>
      /// dc rms threshold
      /// </summary>
      public float accelDcRmsThreshold;
      /// <summary>
      /// temperature threshold
      /// </summary>
      public float tempThreshold;
      /// <summary>
      /// revolutions per minute threshold
      /// </summary>
      public float tachRPM;
      /// <summary>
      /// device configuration file
      /// </summary>
      public string devCfg;
      #endregion
   }

   /* ----------------------------------------------------- */
   /// <summary>
   /// The list of per-device BIT parameters.  The Key is the device type in the enum OBCU_DeviceType
   /// </summary>
   public class AllBitParams: SortedList<OBCU_DeviceType, SensorBitParams>
   {
      #region Public Fields
      /// <summary>
      /// Built-in test parameters base configuration
      /// </summary>
      public AllBitParams()
      {
      }
      #endregion
   }

   /* ----------------------------------------------------- */
   /// <summary>
   /// Class repesenting the Acq Config
   /// </summary>
   public class OBCU
   {
      /// <summary>
      /// aircraft type name
      /// </summary>
      public string acTypeName;
      /// <summary>
      /// aircraft version
      /// </summary>
      public string acVersion;
      /// <summary>
      /// assembly configuration name
      /// </summary>
      public string assemblyConfig;
      /// <summary>
      /// sorted list of channels
      /// </summary>
      public SortedList<uint, OBCU_Channel> channel;
      /// <summary>
      /// sorted list of devices
      /// </summary>
      public SortedList<uint, OBCU_Device> device;
      /// <summary>
      /// list of scripts
      /// </summary>
      public AcquisitionScriptList script;
      /// <summary>
      /// tuning parameters as a dictionary
      /// </summary>
      public ScriptTuningParameters scriptTuning;
      /// <summary>
      /// list of all bit test parameters
      /// </summary>
      public AllBitParams bitParameters;

      /// <summary>
      /// converts object to string
      /// </summary>
      /// <returns> name of aircraft </returns>
      public override string ToString() {
         // Only the type name is shown. The collection fields of this class are not initialized
         // here and stay null until something assigns them.
         return acTypeName;
      }
   }
}
