// Stand-in for a sensor's event log, indicators, temperature and debug read-out (hardware that cannot be
// had here), not product code: events are what happened to the device, logged with its own clock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HUMS.Stubs
{
    public partial class SimDevice
    {
        public const ushort GET_EVENTS = 0x0014, SET_INDICATOR = 0x001F, GET_TEMP_DATA = 0x0032, GET_DEBUG_DATA = 0x00FF;

        /// <summary>The events not read yet, as the device reports them (&lt;e t ec ts&gt;text&lt;/e&gt;).</summary>
        public readonly List<string> EventRecords = new List<string>();
        /// <summary>State (0 off, 1 on, 2 blink) and intensity of indicators 1-3.</summary>
        public readonly byte[] IndicatorState = new byte[4], IndicatorIntensity = new byte[4];
        bool tempSent;

        void Record(char type, int code, string text)
        {
            EventRecords.Add(string.Format("<e t='{0}' ec='{1}' ts='{2:s}'>{3}</e>", type, code, Clock, text));
        }

        /// <summary>At most this many records a reply, led by the count of records still to come after it.</summary>
        public const int EventsPerReply = 2;

        [Handles(GET_EVENTS)]
        Reply GetEvents(Request req)
        {
            int n = Math.Min(EventsPerReply, EventRecords.Count);
            byte[] events = Pack((byte)(EventRecords.Count - n), "<ev>" + string.Concat(EventRecords.GetRange(0, n)) + "</ev>");
            EventRecords.RemoveRange(0, n);
            return Reply.Ok(events);
        }

        [Handles(SET_INDICATOR)]
        Reply SetIndicator(Request req)
        {
            byte[] p = req.Payload;
            if (p[0] < 1 || p[0] > 3 || p[1] > 2 || p[2] > 10)
                return Reply.Failed();
            IndicatorState[p[0]] = p[1];
            IndicatorIntensity[p[0]] = p[2];
            return Reply.Ok();
        }

        [Handles(GET_TEMP_DATA)]
        Reply GetTempData(Request req)
        {
            // the reading comes with a Busy reply; the repeated request is answered OK
            tempSent = !tempSent;
            return tempSent ? Reply.Busy(Pack(TemperatureC)) : Reply.Ok();
        }

        [Handles(GET_DEBUG_DATA)]
        Reply GetDebugData(Request req)
        {
            return Reply.Ok(Pack((ushort)EventRecords.Count, (uint)Samples.Length));
        }

        /// <summary>Big-endian bytes of the values given (string as ASCII, byte, ushort, uint, float).</summary>
        static byte[] Pack(params object[] values)
        {
            MemoryStream m = new MemoryStream();
            foreach (object v in values)
            {
                byte[] b = new byte[v is byte ? 1 : v is ushort ? 2 : 4];
                if (v is string)
                    b = Encoding.ASCII.GetBytes((string)v);
                else if (v is byte)
                    b[0] = (byte)v;
                else if (v is ushort)
                    PutU16(b, 0, (ushort)v);
                else if (v is float)
                    PutF32(b, 0, (float)v);
                else
                    PutU32(b, 0, (uint)v);
                m.Write(b, 0, b.Length);
            }
            return m.ToArray();
        }
    }
}
