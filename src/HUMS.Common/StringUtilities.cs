using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Globalization;

namespace HUMS.Common {
	/// <summary>
	/// A collection of functions for handling strings within the HUMS system.
	/// </summary>
	public class StringUtilities {
        /// <summary>
        /// Convert the input string into a string that can safely be used for a file name by removing any illegal characters such as spaces, etc.
        /// </summary>
        /// <param name="expression">string to convert.</param>
        /// <returns>converted file name string</returns>
        public static string MakeValidFileName(string expression) {
            // Removes backslash, slash, colon, asterisk, question mark, quote, angle brackets,
            // pipe and space. Example: "A B:1" becomes "AB1". A null expression throws.
            string invalidFileNameChars = @"[\\/:*?""<>| ]";
            return Regex.Replace(expression, invalidFileNameChars, "", RegexOptions.CultureInvariant);
        }

	    /// <summary>
	    /// Make a UTC timestring from the provided UTC DateTime value.
	    /// </summary>
	    /// <param name="timestamp"></param>
	    /// <returns></returns>
	    public static string MakeUTCTimeString(DateTime timestamp) {
            // The time is written as given and the kind is not checked, so callers must pass a UTC
            // value. The output is always 16 characters: 8 date digits, T, 6 time digits, Z.
            return timestamp.ToString(@"yyyyMMdd\THHmmss\Z");
        }

	    /// <summary>
	    /// Make a UTC DateTime value from the provided timestring.
	    /// </summary>
	    /// <param name="timestamp"></param>
	    /// <returns></returns>
        public static DateTime MakeUTCTime(string timestamp) {
            // Z is matched as a literal, so the result has Kind Unspecified rather than Utc. Any
            // other layout throws FormatException.
            return DateTime.ParseExact(timestamp, @"yyyyMMdd\THHmmss\Z", null);
        }


        ///<summary>
		/// Converts hexidecimal string to byte buffer.
		///</summary>
		///<param name="inString">hexidecimal string to convert into byte array</param>
		///<returns>byte array</returns>
		public static byte[] HexStringToBinary(string inString) {
			// Whitespace is stripped before pairing digits, so "0A 1f" yields { 0x0A, 0x1F }. A
			// null input throws here, outside the try.
			string hexText = Regex.Replace(inString, @"\s", "");		// eliminate any whitespace in the string...
			byte[] bArray = new byte[hexText.Length / 2];
			try {
				// With an odd digit count, the final two-character Substring throws, and the catch
				// turns it into null.
				for (int i = 0, j=0; i < hexText.Length; i+=2, ++j) {
					bArray[j] = Byte.Parse(hexText.Substring(i, 2), NumberStyles.HexNumber);
				}
			}
			catch {
				// Null signals any malformed hex, so callers must check for it before use.
				bArray = null;
			}
			return bArray;
		}

        /// <summary>
        /// Converts a string into a byte array.
        /// </summary>
        /// <param name="inString">string to convert into byte array</param>
        /// <returns>byte array</returns>
        public static byte[] ASCIIStringToBinary(string inString) {
            byte[] bArray = new byte[inString.Length];
            char[] inChars = inString.ToCharArray();
            try {
                for (int i = 0; i < inString.Length; ++i) {
                    bArray[i] = (byte)(inChars[i] & 0xFF);
                }
            }
            catch {
                bArray = null;
            }
            return bArray;
        }

        /// <summary>
        /// Convert a byte array into a string.
        /// </summary>
        /// <param name="count">The number of bytes in the array</param>
        /// <param name="msg">byte array to convert to string</param>
        /// <returns>string</returns>
        public static string BinaryToASCIIString(int count, byte[] msg) {
            StringBuilder A = new StringBuilder(count);
            for (int i = 0; i < count; ++i) {
                // Each byte becomes the char with the same code, which reverses
                // ASCIIStringToBinary for chars up to 0xFF. count must not exceed msg.Length.
                A.Append((char)msg[i]);
            }
            return A.ToString();
        }

		/// <summary>
		/// Convert a byte array into a space delimited sting of hexidecimal numbers.
		/// </summary>
		/// <param name="count">The number of bytes in the array</param>
		/// <param name="msg">byte array to convert to string</param>
		/// <returns>string</returns>
		public static string ByteMsgAsString(int count, byte[] msg) {
			// Three chars per byte, lowercase, with a trailing space kept. Example: { 0x0A, 0xFF }
			// gives "0a ff ".
			char[] A = new char[(count)*3];
			int a_count = 0;
			for (int i = 0; i < (count); ++i) {
				byte b = msg[i];
				byte bb = (byte)((b & 0xF0)>>4);
				A[a_count++] = Convert.ToChar(Convert.ToString(bb,16));
				bb = (byte)(b & 0x0F);
				A[a_count++] = Convert.ToChar(Convert.ToString(bb,16));
				A[a_count++] = ' ';
			}

			return new string(A);
		}


		/// <summary>
		/// Serialize a string into a byte array
		/// </summary>
		/// <param name="source">string to be serialized</param>
		/// <returns>byte array containing serialized string</returns>
		public static byte[] StringToSerializedBytes(string source) {
			BinaryFormatter formatter = new BinaryFormatter();
			MemoryStream stream = new MemoryStream();

			formatter.Serialize(stream, source);
			byte[] retVal = new byte[stream.Length];
			// GetBuffer returns the whole internal buffer, which can be longer than the data, so
			// only stream.Length bytes are copied.
			Array.Copy(stream.GetBuffer(), retVal, retVal.Length);
			return retVal;
		}

		/// <summary>
		/// Extract a string from a serialized byte array
		/// </summary>
		/// <param name="source">serialized string</param>
		/// <param name="count">number of bytes in the byte array</param>
		/// <returns>string extracted from the serialized string</returns>
		public static string SerializedBytesToString(byte[] source, int count) {
			MemoryStream stream = new MemoryStream(source, 0,count);
			BinaryFormatter formatter = new BinaryFormatter();
			// The binder allows only System.String, so any other type named in the stream ends
			// deserialization with SerializationException.
			formatter.Binder = new StringOnlyBinder();

			return (string)formatter.Deserialize(stream);
		}

		/// <summary>
		/// Restricts deserialization to plain strings.
		/// </summary>
		private sealed class StringOnlyBinder : SerializationBinder {
			public override Type BindToType(string assemblyName, string typeName) {
				if (typeName == typeof(string).FullName) {
					return typeof(string);
				}
				throw new SerializationException("Unexpected type in serialized string: " + typeName);
			}
		}

        /// <summary>
        /// Convert a basic string to a serialized, base64, URL-safe string.
        /// </summary>
        /// <param name="unencodedString"></param>
        /// <returns></returns>
        public static string ToUrlSafeBase64(string unencodedString) {
            byte[] serializedBytes = StringToSerializedBytes(unencodedString);
            // The base64 encodes the formatter's stream, not the raw characters, so
            // FromUrlSafeBase64 is the only matching decoder.
            return Base64MakeUrlSafe(Convert.ToBase64String(serializedBytes));
        }

        /// <summary>
        /// Convert a base64, URL-safe, serialized string to a basic string.
        /// </summary>
        /// <param name="encodedString"></param>
        /// <returns></returns>
        public static string FromUrlSafeBase64(string encodedString) {
            // Input that is not valid base64 after unmapping throws FormatException.
            byte[] serializedBytes = Convert.FromBase64String(Base64UnmakeUrlSafe(encodedString));
            return SerializedBytesToString(serializedBytes, serializedBytes.Length);
        }

        /// <summary>
        /// Make the supplied base64 string URL-safe.
        /// </summary>
        /// <param name="base64String"></param>
        /// <returns></returns>
        public static string Base64MakeUrlSafe(string base64String) {
            StringBuilder string64Make = new StringBuilder(base64String);
            // '=' padding is left in place. Only '+' and '/' are swapped, and Base64UnmakeUrlSafe
            // reverses exactly these two swaps.
            string64Make.Replace('+', '-');
            string64Make.Replace('/', '_');
            return string64Make.ToString();
        }

        /// <summary>
        /// Make the supplied URL-safe string base64.
        /// </summary>
        /// <param name="base64String"></param>
        /// <returns></returns>
        public static string Base64UnmakeUrlSafe(string base64String) {
            StringBuilder string64MakeUrlUnsafe = new StringBuilder(base64String);
            string64MakeUrlUnsafe.Replace('-', '+');
            string64MakeUrlUnsafe.Replace('_', '/');
            return string64MakeUrlUnsafe.ToString();
        }
    }     // public class StringUtilities
}
