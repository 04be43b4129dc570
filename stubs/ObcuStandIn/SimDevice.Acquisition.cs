// Stand-in for a sensor's acquisition and analysis (hardware that cannot be had here), not product code:
// it samples the vibration it sees (a sine of SignalHz) at the rate and for the seconds set up, keeps the
// samples, and analyses what it kept.
using System;
using System.Collections.Generic;

namespace HUMS.Stubs
{
    public partial class SimDevice
    {
        public const ushort SET_ACQUISITION = 0x0008, DO_ACQUISITION = 0x0009, GET_ACQ_STATE = 0x000A,
            DO_ANALYSIS = 0x000B, GET_ANA_STATE = 0x000C, GET_ANADATA = 0x000E;

        /// <summary>The vibration the sensor sees: a sine of this frequency and amplitude.</summary>
        public float SignalHz = 20f, Amplitude = 2f;
        /// <summary>The acquisition set up (0 seconds: none) and the samples kept from the last one.</summary>
        public float SampleRate, AcqSeconds;
        public float[] Samples = new float[0];
        /// <summary>The results of the last analysis by key (RMS, PK, FREQ); an analysis error code (0: none).</summary>
        public readonly Dictionary<string, float> Analysis = new Dictionary<string, float>();
        ushort analysisError;
        /// <summary>When the running acquisition (sampling, then 1.5 s storing) and analysis end.</summary>
        DateTime acqDone = DateTime.MinValue, anaDone = DateTime.MinValue;

        [Handles(SET_ACQUISITION)]
        Reply SetAcquisition(Request req)
        {
            SampleRate = GetF32(req.Payload, 0);
            AcqSeconds = GetF32(req.Payload, 4);
            return SampleRate > 0 && AcqSeconds > 0 ? Reply.Ok() : Reply.Failed();
        }

        [Handles(DO_ACQUISITION)]
        Reply DoAcquisition(Request req)
        {
            if (AcqSeconds <= 0)
                return null;
            float[] s = new float[(int)(SampleRate * AcqSeconds)];
            for (int i = 0; i < s.Length; i++)
                s[i] = (float)(Gravity + Amplitude * Math.Sin(2 * Math.PI * SignalHz * i / SampleRate));
            Samples = s;
            Crossings = ZeroCrossings();
            acqDone = DateTime.UtcNow.AddSeconds(AcqSeconds + 1.5);
            Record('i', 2, string.Format("Acquired {0} samples at {1} per second", s.Length, SampleRate));
            return null;
        }

        /// <summary>The times (seconds) at which the samples kept cross zero rising.</summary>
        List<float> ZeroCrossings()
        {
            List<float> zc = new List<float>();
            for (int i = 1; i < Samples.Length; i++)
            {
                if (Samples[i - 1] < 0 && Samples[i] >= 0)
                    zc.Add(i / SampleRate);
            }
            return zc;
        }

        [Handles(GET_ACQ_STATE)]
        Reply GetAcqState(Request req)
        {
            byte state = (byte)(acqDone == DateTime.MinValue ? 0x00 : DateTime.UtcNow < acqDone ? 0x01 : 0x02);
            return Reply.Ok(new byte[] { state });
        }

        [Handles(DO_ANALYSIS)]
        Reply DoAnalysis(Request req)
        {
            Analysis.Clear();
            analysisError = (ushort)(Samples.Length == 0 ? 1 : 0);
            if (analysisError == 0)
            {
                double sq = 0, peak = 0;
                foreach (float v in Samples)
                {
                    sq += v * v;
                    peak = Math.Max(peak, Math.Abs(v));
                }
                Analysis["RMS"] = (float)Math.Sqrt(sq / Samples.Length);
                Analysis["PK"] = (float)peak;
                List<float> zc = ZeroCrossings();
                Analysis["FREQ"] = zc.Count > 1 ? (zc.Count - 1) / (zc[zc.Count - 1] - zc[0]) : 0;
            }
            anaDone = DateTime.UtcNow.AddSeconds(analysisError == 0 ? 0.5 : 0);   // without samples it fails at once
            return null;
        }

        [Handles(GET_ANA_STATE)]
        Reply GetAnaState(Request req)
        {
            if (anaDone == DateTime.MinValue)
                return Reply.Ok(new byte[] { 0x00 });
            if (DateTime.UtcNow < anaDone)
                return Reply.Ok(new byte[] { 0x01 });
            return analysisError != 0 ? Reply.Ok(Pack((byte)0x06, analysisError)) : Reply.Ok(new byte[] { 0x02 });
        }

        [Handles(GET_ANADATA)]
        Reply GetAnalysisData(Request req)
        {
            if (Analysis.Count == 0)
                return Reply.Failed();
            if (DateTime.UtcNow < anaDone)
                return Reply.Ok(new byte[] { 0x00 });   // not complete yet: no features so far
            List<object> result = new List<object> { (byte)1 };
            foreach (KeyValuePair<string, float> r in Analysis)
                result.AddRange(new object[] { "<" + r.Key + ">", 1u, 1u, r.Value });
            return Reply.Ok(Pack(result.ToArray()));
        }
    }
}
