using System;

namespace HUMS.ObcuCommand
{
  /// <summary>
  /// Defines OBCU Commands and their corresponding Code numbers.
  /// </summary>
  public enum HUMS_Command_Code
  {
	/// <summary>
	/// <para>Name: SetBusID</para>
	/// <para>Desc: Sets the ID of the current ShipBoard Acquisition Unit (SAU).</para>
	/// <para>Specification Ref: 3.4.1</para>
	/// </summary>
	HUMSCMD_SET_BUSID = 0x0001,
	/// <summary>
	/// <para>Name: SetTime</para>
	/// <para>Desc: Sets the current time of the OBCU</para>
	/// <para>Specification Ref: 3.4.3</para>
	/// </summary>
	HUMSCMD_SET_TIME = 0x0002,
	/// <summary>
	/// <para>Name: SetDeviceID</para>
	/// <para>Desc: Sets the HUMS indentification for the OBCU</para>
	/// <para>Specification Ref: 3.4.4</para>
	/// </summary>
	HUMSCMD_SET_DEVICEID = 0x0003,
	/// <summary>
	/// <para>Name: GetDeviceID</para>
	/// <para>Desc: Gets the HUMS indentification for the OBCU</para>
	/// <para>Specification Ref: 3.4.5</para>
	/// </summary>
	HUMSCMD_GET_DEVICEID = 0x0004,
	/// <summary>
	/// <para>Name: SetConfig</para>
	/// <para>Desc: Sets the device configuration</para>
	/// <para>Specification Ref: 3.4.6</para>
	/// </summary>
	 HUMSCMD_SET_CONFIG = 0x0005,
	/// <summary>
	/// <para>Name: DoBIT</para>
	/// <para>Desc: Performs a Built-In Test operation</para>
	/// <para>Specification Ref: 3.4.7</para>
	/// </summary>
	HUMSCMD_DO_BIT = 0x0006,
	/// <summary>
	/// <para>Name: GetStatus</para>
	/// <para>Desc: Gets the status of all OBCU components</para>
	/// <para>Specification Ref: 3.4.8</para>
	/// </summary>
	HUMSCMD_GET_STATUS = 0x0007,
	/// <summary>
	/// <para>Name: SetAcquisition</para>
	/// <para>Desc: Sets the sample rate, sample count and averaging for an enabled acquisition channel</para>
	/// <para>Specification Ref: 3.4.9</para>
	/// </summary>
	HUMSCMD_SET_ACQUISITION	 = 0x0008,
	/// <summary>
	/// <para>Name: DoAcquisition</para>
	/// <para>Desc: [START] Acquires raw data from the specified enabled sensor</para>
	/// <para>Specification Ref: 3.4.10</para>
	/// </summary>
	HUMSCMD_DO_ACQUISITION   = 0x0009,    
	/// <summary>
	/// <para>Name: GetAcqState</para>
	/// <para>Desc: [POLL] Obtains the acquisition state of an OBCU deive</para>
	/// <para>Specification Ref: 3.4.11</para>
	/// </summary>
	HUMSCMD_GET_ACQ_STATE =	 0x000A,
	/// <summary>
	/// <para>Name: DoAnalysis</para>
	/// <para>Desc: [START]  Performs analysis on raw data from a specified device</para>
	/// <para>Specification Ref: 3.4.12</para>
	/// </summary>
	HUMSCMD_DO_ANALYSIS		 = 0x000B,
	/// <summary>
	/// <para>Name: GetAnaState</para>
	/// <para>Desc: [POLL] Obtains the analysis state of an OBCU device</para>
	/// <para>Specification Ref: 3.4.13</para>
	/// </summary>
	HUMSCMD_GET_ANA_STATE		 = 0x000C,
	/// <summary>
	/// <para>Name: GetRawData</para>
	/// <para>Desc: Obtains raw acquisition data from the OBCU device</para>
	/// <para>Specification Ref: 3.4.14</para>
	/// </summary>
	HUMSCMD_GET_RAWDATA		 = 0x000D,
	/// <summary>
	/// <para>Name: GetAnaData</para>
	/// <para>Desc: Obtains analysis data from the OBCU device</para>
	/// <para>Specification Ref: 3.4.15</para>
	/// </summary>
	HUMSCMD_GET_ANADATA		 = 0x000E,
	/// <summary>
	/// <para>Name: GetTachData</para>
	/// <para>Desc: Obtains tachometer data from the OBCU device</para>
	/// <para>Specification Ref: 3.4.16</para>
	/// </summary>
 	HUMSCMD_GET_TACH_METADATA	 = 0x0010,
	/// <summary>
	/// <para>Name: SetTachData</para>
	/// <para>Desc: Sets tachometer data in the OBCU device</para>
	/// <para>Specification Ref: 3.4.17</para>
	/// </summary>
	HUMSCMD_SET_TACH_METADATA	 = 0x0011,
	/// <summary>
	/// <para>Name: GetTachZCData</para>
	/// <para>Desc: Obtains tachometer data from the OBCU device</para>
	/// <para>Specification Ref: 3.4.18</para>
	/// </summary>
	HUMSCMD_GET_TACH_ZCDATA	 = 0x0012,
	/// <summary>
	/// <para>Name: SetTachZCData</para>
	/// <para>Desc: Sets tachometer data in the OBCU device</para>
	/// <para>Specification Ref: 3.4.19</para>
	/// </summary>
	HUMSCMD_SET_TACH_ZCDATA	 = 0x0013,
	/// <summary>
	/// <para>Name: GetEvents</para>
	/// <para>Desc: Obtains the device events [either BIT or USER] from the OBCU device </para>
	/// <para>Specification Ref: 3.4.20</para>
	/// </summary>
	HUMSCMD_GET_EVENTS	 = 0x0014,
	/// <summary>
	/// <para>Name: SetRawData</para>
	/// <para>Desc: Sets the acquisition raw data type on the OBCU device</para>
	/// <para>Specification Ref: 3.4.21</para>
	/// </summary>
	HUMSCMD_SET_RAWDATA	 = 0x0015,
	/// <summary>
	/// <para>Name: Ping</para>
	/// <para>Desc: Generates a small data packets from the OBCU device that verifies communication.</para>
	/// <para>Specification Ref: 3.4.22</para>
	/// </summary>
	HUMSCMD_PING		 = 0x0016,
	/// <summary>
	/// <para>Name: GetConfig</para>
	/// <para>Desc: Obtains the device configuration from the OBCU device.</para>
	/// <para>Specification Ref: 3.4.23</para>
	/// </summary>
	HUMSCMD_GET_CONFIG		 = 0x0017,
	/// <summary>
	/// <para>Name: SetProgram</para>
	/// <para>Desc: Sets the application program in the OBCU device.</para>
	/// <para>Specification Ref: 3.4.24</para>
	/// </summary>
	 HUMSCMD_SET_PROGRAM = 0x0018, 
	 /// <summary>
	 /// <para>Name: GetProgram</para>
	 /// <para>Desc: Obtains a user program from the OBCU device.</para>
	 /// <para>Specification Ref: ###</para>
	 /// </summary>
	 HUMSCMD_GET_PROGRAM = 0x0119,
	 /// <summary>
	/// <para>Name: ReprogramEnd</para>
	/// <para>Desc: Indicates the end of a reprogram operation.</para>
	/// <para>Specification Ref: 3.4.25</para>
	/// </summary>
	 HUMSCMD_REPROGRAM_END = 0x001A,
	 /// <summary>
	/// <para>Name: ProgramFlash</para>
	/// <para>Desc: Indicates the end of a program flash data.</para>
	/// <para>Specification Ref: 3.4.26</para>
	/// </summary>
	 HUMSCMD_PROGRAM_FLASH = 0x001B,
	 /// <summary>
	/// <para>Name: ForceReprogram</para>
	/// <para>Desc: Indicate the device to reprogram state</para>
	/// <para>Specification Ref: ###</para>
	/// </summary>
	 HUMSCMD_FORCE_REPROGRAM = 0x001C,
	 /// <summary>
	/// <para>Name: ChangeSpeed</para>
	/// <para>Desc: Changes the device communication bus speed </para>
	/// <para>Specification Ref: ###</para>
	/// </summary>
	 HUMSCMD_CHANGE_SPEED = 0x001D,
	 /// <summary>
	/// <para>Name: SetMPConfig</para>
	/// <para>Desc: Sets the MP Bridge configuration. .</para>
	/// <para>Specification Ref: ###</para>
	/// </summary>
	 HUMSCMD_SET_MP_CONFIG = 0x001E,
	 /// <summary>
	/// <para>Name: SetIndicator</para>
	/// <para>Desc: Sets the device indicator state.</para>
	/// <para>Specification Ref: ###</para>
	/// </summary>
	 HUMSCMD_SET_INDICATOR = 0x001F,
	 /// <summary>
	/// <para>Name: Calibrate</para>
	/// <para>Desc: Calibrate a device.</para>
	/// <para>Specification Ref: ###</para>
	/// </summary>
	 HUMSCMD_CALIBRATE = 0x0020,
	 /// <summary>
	/// <para>Name: SetupTachTrigger</para>
	/// <para>Desc: Sets the Tachometer Trigger Type (default: counts per minute)</para>
	/// <para>Specification Ref: ###</para>
	/// </summary>
	  HUMSCMD_SETUP_TACH_TRG = 0x0021,
	 /// <summary>
	/// <para>Name: GetTachTrigger</para>
	/// <para>Desc: Gets the Tachometer Trigger Type</para>
	/// <para>Specification Ref: ###</para>
	/// </summary>
	  HUMSCMD_GET_TACH_TRG = 0x0022,
	 /// <summary>
	/// <para>Name: SetCalData</para>
	/// <para>Desc: Sets/Stores calibration data to device.</para>
	/// <para>Specification Ref: ###</para>
	/// </summary>
	  HUMSCMD_SET_CAL_DATA = 0x0023,
	 /// <summary>
	/// <para>Name: GetCalData</para>
	/// <para>Desc: Gets/Extracts calibration data from device.</para>
	/// <para>Specification Ref: ###</para>
	/// </summary>
	  HUMSCMD_GET_CAL_DATA = 0x0024,
	 /// <summary>
	/// <para>Name: HUMSCMD_GET_TACH_METADATA_WITH_FLAGS</para>
	/// <para>Desc: Obtains tachometer data in the OBCU device and provides Meta Flags Data</para>
	/// </summary>
	  HUMSCMD_GET_TACH_METADATA_WITH_FLAGS	 = 0x0025,
	 /// <summary>
	/// <para>Name: HUMSCMD_GET_TACH_ZCDATA_WITH_FLAGS</para>
	/// <para>Desc: Obtains tachometer data in the OBCU device and provides Meta Flags Data</para>
	/// </summary>
	  HUMSCMD_GET_TACH_ZC_WITH_FLAGS	 = 0x0026,

	  /// <summary>
	/// <para>Name: HUMSCMD_START_ANACAL_S1</para>
	/// <para>Desc: To Trigger Analog Calibratoin Sensor-1</para>
	/// </summary>
	  HUMSCMD_START_ANACAL_S1	 = 0x0027,

	  /// <summary>
	/// <para>Name: HUMSCMD_START_ANACAL_S2</para>
	/// <para>Desc: To Trigger Analog Calibratoin Sensor-2</para>
	/// </summary>
	  HUMSCMD_START_ANACAL_S2	 = 0x0028,

	  /// <summary>
	/// <para>Name: HUMSCMD_RESET_ANACAL_VALUES</para>
	/// <para>Desc: To Trigger Analog Calibratoin RESET</para>
	/// </summary>
	  HUMSCMD_RESET_ANACAL_VALUES	 = 0x0029,

	 /// <summary>
	/// <para>Name: HUMSCMD_FORCE_RESET_CAMID_TO_ZERO</para>
	/// <para>Desc: To Trigger force clear of CAMID</para>
	/// </summary>
	  HUMSCMD_FORCE_RESET_CAMID_TO_ZERO	 = 0x0031,

	  /// <summary>
	/// <para>Name: HUMSCMD_GET_TEMP_DATA</para>
	/// <para>Desc: Obtains Temperature data in the OBCU device</para>
	/// </summary>
	  HUMSCMD_GET_TEMP_DATA	 = 0x0032,
	 /// <summary>
	/// <para>Name: Delay</para>
	/// <para>Desc: A dummy command used to delay operations in automatic response routines.</para>
	/// <para>Specification Ref: ###</para>
	/// </summary>
	 HUMSCMD_DELAY = 0x0F00,    		  
	 /// <summary>
	/// <para>Name: GetDebugData</para>
	/// <para>Desc: Obtains debug data in the OBCU device</para>
	/// </summary>
	 HUMSCMD_GET_DEBUG_DATA	= 0x00FF,

	/// <summary>
	/// <para>Name: SetDCM</para>
	/// <para>Desc: Sets the DCM mode for jumper.</para>
	/// <para>Specification Ref: ###</para>
	/// </summary>
	HUMSCMD_SET_DCM	= 0x0BAD,

	/// <summary>
	/// <para>Name: CLR_Flash</para>
	/// <para>Desc: Clears SPI BlockMap SPI Flash. and EEPROM blocks.</para>
	/// </summary>
	HUMSCMD_CLR_SPI_FLASH = 0x0B01,

	/// <summary>
	/// <para>Name: CLR_Internal_Flash</para>
	/// <para>Desc: Clears SPI BlockMap Micro Controller  NV Blocks</para>
	/// </summary>
	HUMSCMD_CLR_INT_DATA_FLASH = 0x0B02,

	/// <summary>
	/// <para>Name: HUMSCMD_LAST_CMD</para>
	/// <para>Desc: Provides an upper bound on user commands.</para>
	/// <para>Specification Ref: 3.4.27</para>
	/// </summary>
	HUMSCMD_LAST_CMD = 0xFFFF

	}; // HUMS_Command_Code

}
