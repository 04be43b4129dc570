// Stand-in for an analog sensor's calibration (hardware), not product code.
// Each input channel has its own gain and offset error; collect 0 (signal off) measures the offset, collect 100
// (calibration signal on) the gain, and the device keeps scale = 1 / gain and offset = -offset per channel.

namespace HUMS.Stubs
{
    public partial class SimDevice
    {
        public const ushort SET_CAL_DATA = 0x0023, GET_CAL_DATA = 0x0024, START_ANACAL_S1 = 0x0027,
            START_ANACAL_S2 = 0x0028, RESET_ANACAL_VALUES = 0x0029;

        /// <summary>The input channels' gain and offset errors; their calibration (scale, offset).</summary>
        public float[] InputGain = { 1.02f, 0.98f }, InputOffset = { 0.05f, -0.03f };
        public float[] CalScale = { 1f, 1f }, CalOffset = { 0f, 0f };
        /// <summary>Firmware 1.1.15 and earlier answers GET_CAL_DATA with exactly 8 channels and no count.</summary>
        public bool OldCalFormat;

        [Handles(SET_CAL_DATA)]
        Reply SetCalData(Request req)
        {
            int ch = req.Payload[0];
            if (ch >= CalScale.Length)
                return Reply.Failed();
            CalScale[ch] = GetF32(req.Payload, 1);
            CalOffset[ch] = GetF32(req.Payload, 5);
            return Reply.Ok();
        }

        [Handles(GET_CAL_DATA)]
        Reply GetCalData(Request req)
        {
            int n = OldCalFormat ? 8 : CalScale.Length, at = OldCalFormat ? 0 : 1;
            byte[] d = new byte[at + n * 8];
            d[0] = (byte)n;
            for (int ch = 0; ch < n; ch++)
            {
                PutF32(d, at + ch * 8, ch < CalScale.Length ? CalScale[ch] : 1f);
                PutF32(d, at + ch * 8 + 4, ch < CalScale.Length ? CalOffset[ch] : 0f);
            }
            return Reply.Ok(d);
        }

        [Handles(RESET_ANACAL_VALUES, START_ANACAL_S1, START_ANACAL_S2)]
        Reply AnalogCalibrationStep(Request req)
        {
            for (int ch = 0; ch < CalScale.Length; ch++)
            {
                if (req.Code == RESET_ANACAL_VALUES)
                {
                    CalScale[ch] = 1f;
                    CalOffset[ch] = 0f;
                }
                else if (req.Code == START_ANACAL_S1)
                    CalOffset[ch] = -InputOffset[ch];
                else
                    CalScale[ch] = 1f / InputGain[ch];
            }
            return Reply.Ok();
        }
    }
}
