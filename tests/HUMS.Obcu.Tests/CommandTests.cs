using System;
using HUMS.ObcuCommand;
using Xunit;

namespace HUMS.Obcu.Tests
{
    /// <summary>The bounds of the parameters a command packet is built from.</summary>
    public class CommandTests
    {
        [Fact]
        public void AParameterIsBoundedByTheBytesItWrites()
        {
            byte[] buf = new byte[3];
            int pos = 2;
            Command.AddParameter(ref buf, ref pos, (byte)7);    // the last free byte
            Assert.Equal(new byte[] { 0, 0, 7 }, buf);

            pos = 0;
            Command.AddParameter(ref buf, ref pos, "ABCD", 3);  // cut to its fixed length
            Assert.Equal(new byte[] { 65, 66, 67 }, buf);
            pos = 1;
            // From position 1 only two bytes remain for a fixed length of 3, so this throws
            // instead of writing past the buffer.
            Assert.Throws<ApplicationException>(() => Command.AddParameter(ref buf, ref pos, "A", 3));
        }
    }
}
