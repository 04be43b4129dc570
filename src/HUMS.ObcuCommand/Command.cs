using System;
using System.Net;
using System.Text;
using System.IO;
using System.Threading;
using HUMS.Common;
using HUMS.Configuration;

// ReSharper disable once CheckNamespace
namespace HUMS.ObcuCommand
{
    /// <summary>
    /// Summary description for Command.
    /// </summary>
    public class Command
    {
        #region Public declarations

        /// <summary>
        /// address used to send to all devices on the network.
        /// </summary>
        public const ushort BroadcastAddress = 65535;

        /// <summary>
        /// default address for a device on the OBCU network
        /// </summary>
        public const ushort DefaultObcuAddress = 65280; // 0xFF00

        /// <summary>
        /// Size of largest data packet (data portion of command message) allowed.
        /// </summary>
        public const int MaxDataPacketSize = 4096;
        /// <summary>
        /// 8192 bytes. ExtractResponse rejects any received packet whose size field exceeds this.
        /// </summary>
        public const int MaxDataBufferSize = MaxDataPacketSize * 2;

        /// <summary>
        /// This is the maximum raw data packet length. It is tied to the packet size that the
        /// OBCU uses when transmitting raw data.
        /// </summary>
        public const int MaxRawDataPacketSize = 4092;

        /// <summary>
        /// This is the maximum tach zero-crossing data packet length. It is tied to the packet size that the
        /// Tach uses when transmitting zero-crossing data.
        ///
        /// Changed from 1184 (width of 148 * 8) to 1200 to account for decimation factor of 10.
        /// </summary>
        public const int MaxTachZCPacketSize = 1200;

        /// <summary>
        /// Max sensor samples = 2 Mega.  For switching between 32-bit and 64 bit.
        /// </summary>
        public const int MaxAllowedSensorSamples = 2097152; //2MEgas 2*1024*1024

        /// <summary>
        /// 12 header bytes plus 2 CRC bytes, so every frame is at least 14 bytes.
        /// </summary>
        public int HeaderAndCrcSize => (HeaderSize + CrcSize);

        /// <summary>
        /// GetFriendlyName returns a string representing the friendly name for a command code
        /// </summary>
        public static string GetFriendlyName(HUMS_Command_Code cmd)
        {
            string name = string.Empty;
            switch (cmd)
            {
                case HUMS_Command_Code.HUMSCMD_SET_BUSID:
                    name = "Set CAM ID";
                    break;

                case HUMS_Command_Code.HUMSCMD_SET_TIME:
                    name = "Set Device Time";
                    break;

                case HUMS_Command_Code.HUMSCMD_SET_DEVICEID:
                    name = "Set Device Type";
                    break;

                case HUMS_Command_Code.HUMSCMD_GET_DEVICEID:
                    name = "Get Device Type";
                    break;

                case HUMS_Command_Code.HUMSCMD_SET_CONFIG:
                    name = "Set Configuration";
                    break;

                case HUMS_Command_Code.HUMSCMD_DO_BIT:
                    name = "Perform BIT";
                    break;

                case HUMS_Command_Code.HUMSCMD_GET_STATUS:
                    name = "Get BIT Results";
                    break;

                case HUMS_Command_Code.HUMSCMD_SET_ACQUISITION:
                    name = "Setup Acquisition";
                    break;

                case HUMS_Command_Code.HUMSCMD_DO_ACQUISITION:
                    name = "Perform Acquisition";
                    break;

                case HUMS_Command_Code.HUMSCMD_GET_ACQ_STATE:
                    name = "Get Acquisition Status";
                    break;

                case HUMS_Command_Code.HUMSCMD_DO_ANALYSIS:
                    name = "Perform Analysis";
                    break;

                case HUMS_Command_Code.HUMSCMD_GET_ANA_STATE:
                    name = "Get Analysis Status";
                    break;

                case HUMS_Command_Code.HUMSCMD_GET_RAWDATA:
                    name = "Get Raw Data";
                    break;

                case HUMS_Command_Code.HUMSCMD_GET_ANADATA:
                    name = "Get Analysis Data";
                    break;

                case HUMS_Command_Code.HUMSCMD_GET_TACH_METADATA:
                    name = "Get Tach Meta-Data";
                    break;

                case HUMS_Command_Code.HUMSCMD_SET_TACH_METADATA:
                    name = "Set Tach Meta-Data";
                    break;

                case HUMS_Command_Code.HUMSCMD_GET_TACH_ZCDATA:
                    name = "Get Tach Zero-Crossing Data";
                    break;

                case HUMS_Command_Code.HUMSCMD_SET_TACH_ZCDATA:
                    name = "Set Tach Zero-Crossing Data";
                    break;

                case HUMS_Command_Code.HUMSCMD_GET_EVENTS:
                    name = "Get Events";
                    break;

                case HUMS_Command_Code.HUMSCMD_SET_RAWDATA:
                    name = "Set Raw Data";
                    break;

                case HUMS_Command_Code.HUMSCMD_PING:
                    name = "Ping";
                    break;

                case HUMS_Command_Code.HUMSCMD_SET_PROGRAM:
                    name = "Load Firmware Program";
                    break;

                case HUMS_Command_Code.HUMSCMD_REPROGRAM_END:
                    name = "End Boot-Loader Interaction";
                    break;

                case HUMS_Command_Code.HUMSCMD_PROGRAM_FLASH:
                    name = "Write Firmware Program to Flash";
                    break;

                case HUMS_Command_Code.HUMSCMD_FORCE_REPROGRAM:
                    name = "Force Boot-Loader Interaction";
                    break;

                case HUMS_Command_Code.HUMSCMD_SET_MP_CONFIG:
                    name = "Set Multi-Part Configuration";
                    break;

                case HUMS_Command_Code.HUMSCMD_SET_INDICATOR:
                    name = "Set Analog Indicator Output";
                    break;

                case HUMS_Command_Code.HUMSCMD_CALIBRATE:
                    name = "Perform Sensor Calibration";
                    break;

                case HUMS_Command_Code.HUMSCMD_SETUP_TACH_TRG:
                    name = "Setup Tach to Trigger on ZC";
                    break;

                case HUMS_Command_Code.HUMSCMD_GET_TACH_TRG:
                    name = "Get Tach Trigger";
                    break;

                case HUMS_Command_Code.HUMSCMD_SET_CAL_DATA:
                    name = "Set Analog Calibration Data";
                    break;

                case HUMS_Command_Code.HUMSCMD_GET_CAL_DATA:
                    name = "Get Analog Calibration Data";
                    break;
                case HUMS_Command_Code.HUMSCMD_SET_DCM:
                case HUMS_Command_Code.HUMSCMD_LAST_CMD:
                    name = "Set Destructive Command Mode";
                    break;

                case HUMS_Command_Code.HUMSCMD_CLR_SPI_FLASH:
                    name = "Destructive Command Clr SPI Flash";
                    break;

                case HUMS_Command_Code.HUMSCMD_CLR_INT_DATA_FLASH:
                    name = "Destructive Command Clr Data Config";
                    break;
            }
            return name;
        }

        /// <summary>
        /// Outcome of one exchange. Busy doubles as the default status of a new CmdProcCommand,
        /// meaning not yet answered.
        /// </summary>
        public enum ResponseStatus
        {
            Success = 0,
            Fail,
            Timeout,
            BadCRC,
            Incomplete,
            Busy,
            UnknownResponseCode
        };

        /// <summary>
        /// Frame layout: bytes 0-1 sync, 2-3 total size, 4 data offset, 5 version, 6-7 source, 8-9
        /// destination, 10-11 command code, then the data, then a 2-byte CRC. Multi-byte fields are
        /// high byte first. For example, DataLen 4 gives an 18-byte frame with the CRC at bytes
        /// 16-17.
        /// </summary>
        public static byte[] BuildCommand(ushort CommandCode, byte[] Data, ushort DataLen,
            ushort SourceAddress, ushort DestinationAddress)
        {
            // The total is cast to ushort, so header, data and CRC together must fit in 65535
            // bytes.
            ushort packetSize = (ushort)(HeaderSize + CrcSize + DataLen);
            uint crcOffset = (uint)(HeaderSize + DataLen);

            byte[] cmd = new byte[packetSize];
            cmd[0] = SyncCode0;
            cmd[1] = SyncCode1;

            // BitConverter uses machine byte order. On a little-endian host bytes[1] is the high
            // byte, so it is placed first.
            byte[] bytes = BitConverter.GetBytes(packetSize);
            cmd[2] = bytes[1];
            cmd[3] = bytes[0];

            cmd[4] = DataOffset;
            cmd[5] = Version;

            bytes = BitConverter.GetBytes(SourceAddress);
            cmd[6] = bytes[1];	// network order
            cmd[7] = bytes[0];

            bytes = BitConverter.GetBytes(DestinationAddress);
            cmd[8] = bytes[1];	// network order
            cmd[9] = bytes[0];

            bytes = BitConverter.GetBytes(CommandCode);
            cmd[10] = bytes[1];	// network order
            cmd[11] = bytes[0];

            // With null Data the data region stays zero-filled, so only the header and CRC carry
            // content.
            if (Data != null)
            {
                Array.Copy(Data, 0, cmd, HeaderSize, DataLen);
            }

            // The CRC covers every byte before crcOffset, that is, the header and the data.
            ushort crc = CRC16.Compute16BitCrc(cmd, crcOffset);
            bytes = BitConverter.GetBytes(crc);
            cmd[crcOffset] = bytes[1];	// network order
            cmd[crcOffset + 1] = bytes[0];	// network order

            return cmd;
        }

        /// <summary>
        /// ExtractResponse
        /// </summary>
        public static ResponseStatus ExtractResponse(ushort expectedDestinationAddress, ref byte[] src, ref int srclen, ref byte[] dest)
        {
            var status = ResponseStatus.Success;
            ushort packetSize = 0;
            // Drops leading bytes one at a time until the two sync bytes lead the buffer. Each
            // drop shifts the rest down by one and is counted in badByteCount.
            while ((src[0] != SyncCode0 || src[1] != SyncCode1) && (srclen > 0))
            {
                Array.Copy(src, 1, src, 0, --srclen);
                ++badByteCount;
            }

            if (srclen == 0)
                return ResponseStatus.Incomplete;

            // The sync bytes and the size field at offsets 2-3 must all be present before the size
            // can be read.
            if (srclen < 4)
                return ResponseStatus.Incomplete;

            packetSize = BitConverter.ToUInt16(src, 2);
            packetSize = (ushort)IPAddress.NetworkToHostOrder((short)packetSize);
            // A size above 8192 or below 14 cannot be a frame. The whole buffer is discarded
            // rather than resynchronised.
            if (packetSize > MaxDataBufferSize || packetSize < HeaderSize + CrcSize)
            {
                srclen = 0;
                return ResponseStatus.Fail;
            }
            else
            {
                // Partial frame: the buffer is left intact so the caller can append more bytes and
                // call again.
                if (srclen < packetSize)
                    return ResponseStatus.Incomplete;

                // For example, packetSize 20 puts the CRC at bytes 18-19 and leaves 6 data bytes
                // at 12-17.
                uint crcOffset = (uint) (packetSize - CrcSize);

                ushort RcvdCrc = BitConverter.ToUInt16(src, packetSize - CrcSize);
                RcvdCrc = (ushort) IPAddress.NetworkToHostOrder((short)RcvdCrc);
                // A CRC mismatch only sets the status. The frame is still removed below, and no
                // data is copied.
                bool crcok = CRC16.Check(src, crcOffset, RcvdCrc);
                if (!crcok)
                {
                    status = ResponseStatus.BadCRC;
                }

                ushort rcvDestAddr = ExtractUInt16Integer(src, 8);
                ushort rcvSrcAddr = ExtractUInt16Integer(src, 6);

                if (rcvSrcAddr == expectedDestinationAddress)
                {
                    // we got a command echoed back to us. Tell our caller that
                    // this was not the response they were expecting, but that
                    // they can request the response again.
                    status = ResponseStatus.Incomplete;
                }
                else if (rcvDestAddr != expectedDestinationAddress && rcvDestAddr != BroadcastAddress)
                {
                    status = ResponseStatus.Incomplete;
                }

                // A response reuses bytes 10-11 for its result code. 0,0 means success. A low byte
                // of 1 means busy whatever the high byte. 255,254 reports a CRC failure on the
                // device side, and 255,255 a failure.
                if (status == ResponseStatus.Success)
                {
                    if (src[10] == Success_Code && src[11] == Success_Code)
                        status = ResponseStatus.Success;
                    else if (src[11] == Busy_Code)
                        status = ResponseStatus.Busy;
                    else if (src[10] == Fail_Code && src[11] == CRC_Fail_Code)
                        status = ResponseStatus.BadCRC;
                    else if (src[10] == Fail_Code && src[11] == Fail_Code)
                        status = ResponseStatus.Fail;
                    else
                        status = ResponseStatus.UnknownResponseCode;
                }

                // For any other status dest keeps whatever it held before the call.
                if ((status == ResponseStatus.Success ||
                    status == ResponseStatus.Busy ||
                    // the device MIGHT be getting confused and forgetting our command type.
                    // We'll just try it.
                    status == ResponseStatus.UnknownResponseCode))
                {
                    int dataLen = packetSize - HeaderSize - CrcSize;
                    dest = new byte[dataLen];
                    Array.Copy(src, HeaderSize, dest, 0, dataLen);
                }

                // wipe out the data from the buffer
                int leftover = srclen - packetSize;
                // Moves any bytes that followed the frame, usually the start of the next one, to
                // the front of the buffer.
                if (leftover == 0)
                {
                    srclen = 0;
                }
                else
                {
                    Array.Copy(src, packetSize , src, 0, leftover);
                    srclen = leftover;
                }
                return status;
            }
        }

        /// <summary>
        /// ExtractSingle
        /// </summary>
        public static float ExtractSingle(byte[] src, int pos)
        {
            byte[] temp = new byte[4];
            temp[3] = src[pos];
            temp[2] = src[pos + 1];
            temp[1] = src[pos + 2];
            temp[0] = src[pos + 3];

            return BitConverter.ToSingle(temp, 0);
        }

        /// <summary>
        /// ExtractDouble
        /// </summary>
        public static double ExtractDouble(byte[] src, int pos)
        {
            byte[] temp = new byte[8];
            temp[7] = src[pos];
            temp[6] = src[pos + 1];
            temp[5] = src[pos + 2];
            temp[4] = src[pos + 3];
            temp[3] = src[pos + 4];
            temp[2] = src[pos + 5];
            temp[1] = src[pos + 6];
            temp[0] = src[pos + 7];

            return BitConverter.ToDouble(temp, 0);
        }

        /// <summary>
        /// ExtractInteger
        /// </summary>
        public static int ExtractInteger(byte[] src, int pos)
        {
            byte[] temp = new byte[4];
            temp[3] = src[pos];
            temp[2] = src[pos + 1];
            temp[1] = src[pos + 2];
            temp[0] = src[pos + 3];

            return BitConverter.ToInt32(temp, 0);

        }

        /// <summary>
        /// Unsigned 4-byte value, high byte first.
        /// </summary>
        public static uint ExtractUInt32Integer(byte[] src, int pos)
        {
            byte[] swapper = new byte[4];
            swapper[3] = src[pos];
            swapper[2] = src[pos + 1];
            swapper[1] = src[pos + 2];
            swapper[0] = src[pos + 3];

            return BitConverter.ToUInt32(swapper, 0);
        }

        /// <summary>
        /// ExtractUInt16Integer
        /// </summary>
        public static ushort ExtractUInt16Integer(byte[] src, int pos)
        {
            byte[] swapper = new byte[2];
            swapper[1] = src[pos];
            swapper[0] = src[pos + 1];

            return BitConverter.ToUInt16(swapper, 0);
        }

        /// <summary>
        /// ExtractString
        /// </summary>
        public static string ExtractString(byte[] src, int start, int size)
        {
            char[] chret = new char[size];
            StringBuilder sbret = new StringBuilder(size);
            int i = start;
            int j = 0;

            for (; j < size; i++)
            {
                if (src[i] == 0)
                    break;
                chret[j++] = (char)src[i];
            }

            sbret.Append(chret, 0, j);
            return sbret.ToString();
        }

        /// <summary>
        /// ExtractToken
        /// </summary>
        public static string ExtractToken(byte[] src, ref int pos, int size)
        {
            string ret = string.Empty;
            long posSave = pos;
            byte x = src[pos];
            if (x == '<')  // start of token?
            {
                pos++;
                while (pos < size)  	// haven't run off end of buffer
                {
                    if (src[pos] == '>')	// end of token found
                        break;

                    pos++;  // look at next character
                }

                if (pos < size)  // found a token
                {
                    pos++;		// inc past end of token

                    // extract token name...
                    StringBuilder token = new StringBuilder();
                    // how many bytes to copy to token string
                    int toklen = (int) (pos - posSave);
                    char[] cbuf = new char[toklen];
                    // copy a bit of data at a time up to and including the end marker
                    for (int cbufindex = (int)posSave; cbufindex < pos; cbufindex++)
                    {
                        cbuf[cbufindex - posSave] = Convert.ToChar(src[cbufindex]);
                    }

                    token.Append(cbuf);
                    ret = token.ToString();
                }
            }
            return ret;
        }

        /// <summary>
        /// AddParameter
        /// </summary>
        public static void AddParameter(ref byte[] databuf, ref int pos, uint param)
        {
            // convert a typed parameter into a series of bytes to send
            // as the parameter...
            byte[] temp = BitConverter.GetBytes(param);

            if ((pos + temp.Length) > databuf.Length)
                throw new ApplicationException();

            databuf[pos++] = temp[3];
            databuf[pos++] = temp[2];
            databuf[pos++] = temp[1];
            databuf[pos++] = temp[0];
        }

        public static void AddParameter(ref byte[] databuf, ref int pos, int param)
        {
            // convert a typed parameter into a series of bytes to send
            // as the parameter...
            byte[] temp = BitConverter.GetBytes(param);
            if ((pos + temp.Length) > databuf.Length)
                throw new ApplicationException();

            databuf[pos++] = temp[3];
            databuf[pos++] = temp[2];
            databuf[pos++] = temp[1];
            databuf[pos++] = temp[0];
        }

        public static void AddParameter(ref byte[] databuf, ref int pos, ushort param)
        {
            // convert a typed parameter into a series of bytes to send
            // as the parameter...
            byte[] temp = BitConverter.GetBytes(param);
            if ((pos + temp.Length) > databuf.Length)
                throw new ApplicationException();

            databuf[pos++] = temp[1];  // network order
            databuf[pos++] = temp[0];
        }

        /// <summary>
        /// The byte is widened to short only to reuse GetBytes. On a little-endian host temp[0] is
        /// the byte itself, and exactly one byte is written.
        /// </summary>
        public static void AddParameter(ref byte[] databuf, ref int pos, byte param)
        {
            // convert a typed parameter into a series of bytes to send
            // as the parameter...
            short shortParam = param;
            byte[] temp = BitConverter.GetBytes(shortParam);
            if ((pos + sizeof(byte)) > databuf.Length)
                throw new ApplicationException();

            databuf[pos++] = temp[0];
        }

        public static void AddParameter(ref byte[] databuf, ref int pos, short param)
        {
            // convert a typed parameter into a series of bytes to send
            // as the parameter...
            byte[] temp = BitConverter.GetBytes(param);
            if ((pos + temp.Length) > databuf.Length)
                throw new ApplicationException();

            databuf[pos++] = temp[1]; // network order
            databuf[pos++] = temp[0];
        }

        public static void AddParameter(ref byte[] databuf, ref int pos, float param)
        {
            // convert a typed parameter into a series of bytes to send
            // as the parameter...
            byte[] temp = BitConverter.GetBytes(param);
            if ((pos + temp.Length) > databuf.Length)
                throw new ApplicationException();

            databuf[pos++] = temp[3];
            databuf[pos++] = temp[2];
            databuf[pos++] = temp[1];
            databuf[pos++] = temp[0];
        }

        /// <summary>
        /// Writes one byte per char, keeping only the low 8 bits, with no terminator or length
        /// prefix. pos advances by the string length.
        /// </summary>
        public static void AddParameter(ref byte[] databuf, ref int pos, string param)
        {
            // convert a typed parameter into a series of bytes to send
            // as the parameter...
            char[] ca = param.ToCharArray();
            if ((pos + ca.Length) > databuf.Length)
                throw new ApplicationException();

            for (int i = 0; i < ca.Length; i++)
                databuf[pos + i] = (byte)ca[i];

            pos += ca.Length;
        }

        /// <summary>
        /// pos always advances by fixedLen. Longer strings are cut at fixedLen and shorter ones
        /// padded with zeros. For example, "AB" with fixedLen 4 writes 'A','B',0,0.
        /// </summary>
        public static void AddParameter(ref byte[] databuf, ref int pos, string param, int fixedLen)
        {
            // convert a typed parameter into a series of bytes to send
            // as the parameter...
            char[] ca = param.ToCharArray();
            if ((pos + fixedLen) > databuf.Length)
                throw new ApplicationException();

            for (int i = 0; i < ca.Length && i < fixedLen; i++)
                databuf[pos + i] = (byte)ca[i];

            for (int i = ca.Length; i < fixedLen; i++)
                databuf[pos + i] = 0;

            pos += fixedLen;
        }
        #endregion Public declarations

        #region Private declarations

        /// <summary>
        /// Every frame starts with these two bytes. ExtractResponse resynchronises on them.
        /// </summary>
        private const byte SyncCode0 = 0xA5;
        private const byte SyncCode1 = 0x5A;

        private const ushort HeaderSize = 12;
        private const ushort CrcSize = 2;

        private const byte Version = 1;
        /// <summary>
        /// The data offset byte in the header equals the header size, so data always begins at byte
        /// 12.
        /// </summary>
        private const byte DataOffset = (byte)HeaderSize;

        private const byte Success_Code = 0;
        private const byte Busy_Code = 1;

        private const byte Fail_Code = 255;
        private const byte CRC_Fail_Code = 254;

        /// <summary>
        /// badByteCount is the number of bytes that have been seen on the
        /// network that are not part of a message
        /// </summary>
        public static uint badByteCount;

        #endregion Private declarations
    }

    // =======================================
    // CmdProcCommand
    // =======================================

    public class CmdProcCommand
    {
        /// <summary>
        /// Defaults are 3 retries, a timeout value of 5, and status Busy, which differs from any
        /// completed outcome. response stays null until the device answers.
        /// </summary>
        public CmdProcCommand(ushort deviceId, HUMS_Command_Code commandCode, byte[] parameters)
        {
            devId = deviceId;
            command = commandCode;
            cmdParam = parameters;
            devIsTach = false;
            bitDevType = OBCU_DeviceType.Unknown;
            retryCount = 3;	// default 3
            responseTimeout = 5;
            forceTotalFailure = false;
            filename = null;
            datafile = null;
            inStream = null;
            readFormat = 0;
            writeFormat = 0;
            calibrationMode = 0; // start off in calibration mode "zero".
            channel = null;     // default each command to use the serial port defined by the GUI
            serialPort = null;  // and default each command to use no pre-determined port. The processor will decide which port to use when this command is dispatched for processing.
            status = Command.ResponseStatus.Busy;   // default the status to something that would be different from a working value
            response = null; // default the response to not having been received yet or requested yet
            processedSizeBytes = 0; // default the size of bytes to process to zero...which generally means "get all the data"
            responseProcessor = null; // default the thing to do when a response is ready..there's nothing to be done.
        }

        public HUMS_Command_Code command;
        public ushort devId;
        public bool devIsTach;
        public OBCU_DeviceType bitDevType;

        public byte[] cmdParam;
        public uint obcuChannel;
        public string channel;
        public HUMS.ObcuCommunication.SerialCommLink serialPort;

        public int responseTimeout;
        public int retryCount;

        public bool forceTotalFailure;

        public int processedSizeBytes;


        /// <summary>
        /// filename is the name of a data file for operations that
        /// require source/destination data.
        /// </summary>
        public string filename;
        public FileStream datafile;
        public StreamReader inStream;
        public short readFormat;
        public short writeFormat;
        public ushort calibrationMode;

        /// <summary>
        /// status represents the outcome of the asynchronous
        /// transaction. i.e. success or fail. When the ResponseReceived
        /// synchronization object below signals, this field will have a valid
        /// non-Busy value.
        /// </summary>
        public Command.ResponseStatus status;
        /// <summary>
        /// response is the copied array of bytes representing the
        /// message sent back from the device as a response to the given command.
        /// When the ResponseReceived synchronization object below signals,
        /// this field will have valid data.
        /// NOTE: response is not set until the status != Busy.
        /// </summary>
        public byte[] response;

        // This object will be called to do something with the received response
        public IResponseProcessor responseProcessor;
    };

    // =======================================
    // CmdProcCommandList
    // =======================================
    public class CmdProcCommandList : System.Collections.Generic.SortedList<int, CmdProcCommand>
    {
        /// <summary>
        /// The base is a SortedList keyed by int, so commands enumerate in key order, and adding a
        /// duplicate key throws.
        /// </summary>
        public CmdProcCommandList()
            : base()
        {
        }
    };


    // =======================================
    // CommandThreadState
    // =======================================
    public class CommandThreadState
    {
        /// <summary>
        /// sync to signal ready to send the next command to the OBCU
        /// </summary>
        public EventWaitHandle commandResponseSync;

        /// <summary>
        /// sync to signal complete
        /// </summary>
        public EventWaitHandle commandCompleteSync;

        /// <summary>
        ///  latest timestamp
        /// </summary>
        public DateTime timestamp;

        /// <summary>
        /// current command being processed...
        /// </summary>
        public CmdProcCommand currentCommand;

        /// <summary>
        /// commands is a list of commands to be executed asynchronously.
        /// </summary>
        public CmdProcCommandList commands;

        /// <summary>
        /// totalCommandStatus indicates the success/fail status of the sequence
        /// </summary>
        public bool totalCommandStatus;

        /// <summary>
        /// receive buffer to keep track of what has been received from the controller and remaining to be processed.
        /// </summary>
        public byte[] threadReceiveBuffer;

        /// <summary>
        /// threadReceiveCount is the number of bytes currently sitting in threadReceiveBuffer.
        /// </summary>
        public int threadReceiveCount;

        /// <summary>
        /// keep track of the device id
        /// </summary>
        public int devid;
    }

    /// <summary>
    /// Base for handlers run on a command's response. The virtual getters return null or 0 unless a
    /// handler overrides them.
    /// </summary>
    public abstract class IResponseProcessor
    {
        public abstract void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd);
        public abstract void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd);
        public abstract CommandProgressReporter Progress { get; set; }
        public abstract SelectedDeviceHandler AutoSetIDHandler { get; set; }
        public virtual HUMS.ObcuDeviceDescription.BootRevisionInfo GetCurrentBootloader() => null;
        public virtual HUMS.ObcuDeviceDescription.DeviceMfgInfo GetCurrentDeviceManufacturingInfo() => null;
        public virtual float GetCurrentTuningFactor() => 0;
        public virtual float GetCurrentSensorTemp() => 0;
    }
}
