// Stand-in for a sensor's built-in test (hardware that cannot be had here), not product code: the test
// runs for a second and reports its RAM test (when asked) and its temperature against the reference the
// host gives.
using System;
using System.Collections.Generic;

namespace HUMS.Stubs
{
    public partial class SimDevice
    {
        public const ushort DO_BIT = 0x0006, GET_STATUS = 0x0007;

        /// <summary>The sensor's own temperature (degrees C); BIT fails it beyond 10 C off the host's reference.</summary>
        public float TemperatureC = 24.5f;
        byte[] bitResult;
        DateTime bitDone;

        [Handles(DO_BIT)]
        Reply DoBit(Request req)
        {
            float reference = GetF32(req.Payload, 16);
            ushort tempFault = (ushort)(Math.Abs(TemperatureC - reference) > 10 ? 1 : 0);
            List<object> r = new List<object> { "<ec>", tempFault };
            if ((GetU32(req.Payload, 0) & 0x0008) != 0)
                r.AddRange(new object[] { "<ram>", (ushort)0, 65536u, 0u, 0u });
            r.AddRange(new object[] { "<temp>", tempFault, reference, TemperatureC });
            bitResult = Pack(r.ToArray());
            bitDone = DateTime.UtcNow.AddSeconds(1);
            if (tempFault != 0)
                Record('f', 3, "BIT temperature fault");
            return Reply.Ok();
        }

        [Handles(GET_STATUS)]
        Reply GetBitStatus(Request req)
        {
            if (bitResult == null)
                return Reply.Failed();
            return DateTime.UtcNow < bitDone ? Reply.Busy() : Reply.Ok(bitResult);
        }
    }
}
