using System;

namespace HUMS.Common {
/// <summary>
/// Class to calculate the checksums of an array of bytes using the 16 bit CRC algorithm.
/// </summary>
public class CRC16 {
    /// <summary>
    /// CCITT 16 bit crc polynomial value = x^16+x^12+x^5+1
    /// </summary>
    private const ushort CCITT_16BIT_CRC_POLYNOMIAL = 0x1021;            // X^16+X^12+X^5+1

    /// <summary>seed value used for 16 bit CRC check calculations.</summary>
    private static ushort crc16Seed;


    /// <summary>
    /// Calculates the 16 bit CRC value of a byte array.
    /// </summary>
    /// <param name="Src">source buffer used for CRC16 checksum calculation.</param>
    /// <param name="NumBytes">number of bytes to include in calulation of CRC16 checksum.</param>
    /// <returns>16 bit CRC checksum</returns>
    public static ushort Compute16BitCrc(byte[] Src, uint NumBytes) {
        // Nothing in this class assigns crc16Seed, so every computation starts from the ushort
        // default of zero.
        ushort crcValue = crc16Seed;

        // Zero NumBytes returns the seed. NumBytes larger than Src.Length throws
        // IndexOutOfRangeException.
        for (uint Count = 0; Count < NumBytes; Count++) {
            // Each byte enters the high half and is shifted out MSB first, with no reflection and
            // no final XOR. Example: the single byte 0x01 from a zero seed gives 0x1021.
            crcValue ^= ((ushort)(Src[Count] << 8));
            for (byte ind = 0; ind < 8; ind++) {
                if ((crcValue & 0x8000) > 0) {
                    // The ushort cast drops the bit shifted out of position 15 before the
                    // polynomial is applied.
                    crcValue = (ushort)((crcValue << 1) ^ CCITT_16BIT_CRC_POLYNOMIAL);
                }
                else {
                    crcValue <<= 1;
                }
            }
        }
        return crcValue;
    }


    /// <summary>
    /// check the checksum value of a byte array (Buffer) against a known crc16 value.
    /// </summary>
    /// <param name="Buffer">source buffer to use for crc16 check verification.</param>
    /// <param name="Length">the number of bytes in the buffer to include in the check verification.</param>
    /// <param name="knownCRC">known crc16 checksum value.</param>
    /// <returns>bool true if the crc16 checksums verify.</returns>
    public static bool Check(byte[] Buffer, uint Length, ushort knownCRC) {
        ushort value = Compute16BitCrc(Buffer, Length);
        // Both the length and the stored value must match what the sender used, because the seed
        // is the same fixed value each time.
        return (value == knownCRC) ? true : false;
    }
}     // public class CRC16
}
