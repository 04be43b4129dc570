// Stand-in for a sensor's raw-data and tachometer-data store (hardware that cannot be had here), not
// product code: samples and zero crossings are read back in packets from what the device holds, and the
// host can write its own into it.
using System;
using System.Collections.Generic;

namespace HUMS.Stubs
{
    public partial class SimDevice
    {
        public const ushort GET_RAWDATA = 0x000D, GET_TACH_METADATA = 0x0010, SET_TACH_METADATA = 0x0011,
            GET_TACH_ZCDATA = 0x0012, SET_TACH_ZCDATA = 0x0013, SET_RAWDATA = 0x0015, SETUP_TACH_TRG = 0x0021,
            GET_TACH_TRG = 0x0022, GET_TACH_METADATA_WITH_FLAGS = 0x0025, GET_TACH_ZC_WITH_FLAGS = 0x0026;

        /// <summary>Rising zero crossings (seconds) of the last acquisition, or as the host wrote them.</summary>
        public List<float> Crossings = new List<float>();
        bool tachMetaSent;
        DateTime trigArmed = DateTime.MaxValue;

        [Handles(GET_RAWDATA)]
        Reply GetRawData(Request req)
        {
            int offset = (int)GetU32(req.Payload, 2);
            byte[] all = new byte[Samples.Length * 4];
            for (int i = 0; i < Samples.Length; i++)
            {
                if (GetU16(req.Payload, 0) == 1)
                    PutF32(all, i * 4, Samples[i]);
                else
                    PutU32(all, i * 4, (uint)(int)Math.Round(Samples[i] * 8192));    // ADC counts
            }
            int n = Math.Max(0, Math.Min((int)GetU32(req.Payload, 6), all.Length - offset));
            byte[] p = new byte[6 + n];
            PutU16(p, 0, (ushort)(offset + n >= all.Length ? 1 : 0));
            PutF32(p, 2, SampleRate);
            Array.Copy(all, offset, p, 6, n);
            return Reply.Ok(p);
        }

        [Handles(SET_RAWDATA)]
        Reply SetRawData(Request req)
        {
            int offset = (int)GetU32(req.Payload, 4) / 4, n = (int)GetU32(req.Payload, 8) / 4;
            float[] s = new float[offset + n];
            Array.Copy(Samples, s, Math.Min(offset, Samples.Length));
            for (int i = 0; i < n; i++)
                s[offset + i] = GetF32(req.Payload, 12 + i * 4);
            Samples = s;
            SampleRate = GetF32(req.Payload, 0);
            return Reply.Busy();    // chunk taken: send the next
        }

        [Handles(GET_TACH_METADATA, GET_TACH_METADATA_WITH_FLAGS)]
        Reply GetTachMetadata(Request req)
        {
            if (tachMetaSent)
            {
                tachMetaSent = false;
                return Reply.Ok();
            }
            double sum = 0, sq = 0;
            for (int i = 1; i < Crossings.Count; i++)
            {
                double rpm = 60 / (Crossings[i] - Crossings[i - 1]);
                sum += rpm;
                sq += rpm * rpm;
            }
            int n = Math.Max(1, Crossings.Count - 1);
            tachMetaSent = Crossings.Count > 1;
            return Reply.Busy(Pack((ushort)(tachMetaSent ? 0 : 0x8002), (float)(sum / n),
                (float)Math.Sqrt(Math.Max(0, sq / n - sum * sum / n / n)), 1u, (uint)Crossings.Count));
        }

        [Handles(GET_TACH_ZCDATA, GET_TACH_ZC_WITH_FLAGS)]
        Reply GetTachZcData(Request req)
        {
            int offset = (int)GetU32(req.Payload, 0), max = (int)GetU32(req.Payload, 4);
            int count = Math.Max(0, Math.Min(max, Crossings.Count * 4 - offset)) / 4;
            List<object> p = new List<object> { (ushort)(offset + count * 4 >= Crossings.Count * 4 ? 1 : 0), (uint)(offset / max), 0u };
            for (int i = 0; i < count; i++)
                p.Add(Crossings[offset / 4 + i]);
            return Reply.Busy(Pack(p.ToArray()));
        }

        [Handles(SET_TACH_METADATA)]
        Reply SetTachMetadata(Request req)
        {
            if (Type == "tach")
                Crossings = new List<float>((int)GetU32(req.Payload, 14));
            return null;
        }

        [Handles(SET_TACH_ZCDATA)]
        Reply SetTachZcData(Request req)
        {
            if (Type == "tach" && GetU32(req.Payload, 2) == Crossings.Count * 4)
            {
                for (int i = 10; i < req.Payload.Length; i += 4)
                    Crossings.Add(GetF32(req.Payload, i));
            }
            return null;
        }

        [Handles(SETUP_TACH_TRG)]
        Reply SetupTachTrigger(Request req)
        {
            trigArmed = DateTime.UtcNow;
            return Type == "tach" ? Reply.Ok() : Reply.Failed();
        }

        [Handles(GET_TACH_TRG)]
        Reply GetTachTrigger(Request req)
        {
            // the next zero crossing of the shaft comes one period after arming
            return Reply.Busy(new byte[] { (byte)((DateTime.UtcNow - trigArmed).TotalSeconds >= 1 / SignalHz ? 1 : 0) });
        }
    }
}
