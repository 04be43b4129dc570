/*
 * Turns a byte message holding XML into typed event records and exposes them for enumeration.
 * Extract widens each byte to a char, parses the text through XML_Utility and appends one Event
 * per e element. Repeated calls add to the same list until Clear is called. Count and the
 * enumerator read that list, and the enumerator yields plain objects that callers cast to Event.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HUMS.Common;
using System.Xml;

namespace HUMS.ObcuEvents
{
    public enum EventTypes
    {
        FaultEvent,
        InformationEvent,
        DebugEvent,
        Unknown
    }

    public class Event
    {
        public EventTypes type;
        public UInt32 errorCode;
        public DateTime timeStamp;
        public string description;

        public Event(EventTypes t, UInt32 ec, DateTime ts, string d)
        {
            type = t;
            errorCode = ec;
            timeStamp = ts;
            description = d;
        }
    }

    public class Events : System.Collections.IEnumerable
    {
        List<Event> EventList = new List<Event>();
        XML_Utility xmlTools = new XML_Utility();

        public void Extract(byte[] eventMsg)
        {
            XmlDocument xDoc = xmlTools.XML_LoadDocumentFromString(EventMessageToString(eventMsg));

            // The path //e selects every e element at any depth, in document order, so nested e
            // elements are also turned into events.
            XmlNodeList eventNodes = xDoc.SelectNodes("//e");

            if ((eventNodes != null) && (eventNodes.Count > 0))
            {
                foreach (XmlNode eNode in eventNodes)
                {
                    string type = xmlTools.GetXmlNodeAttributeString(eNode, "t");
                    uint ec = xmlTools.GetXmlNodeAttributeInt32(eNode, "ec");
                    string timeStampStr = xmlTools.GetXmlNodeAttributeString(eNode, "ts");
                    string description = string.Empty;

                    description = xmlTools.GetXmlNodeValueString(eNode);

                    EventTypes t = EventTypes.Unknown;
                    // The match is case-sensitive, so "F" or a missing t attribute maps to
                    // Unknown, and that event is still kept.
                    switch (type)
                    {
                        case "f":
                            t = EventTypes.FaultEvent;
                            break;
                        case "i":
                            t = EventTypes.InformationEvent;
                            break;
                        case "d":
                            t = EventTypes.DebugEvent;
                            break;
                        default:
                            t = EventTypes.Unknown;
                            break;
                    }
                    // On a failed parse, TryParse leaves timeStamp at DateTime.MinValue, so both
                    // branches add the event and a bad or missing ts only yields that minimum
                    // date.
                    if (DateTime.TryParse(timeStampStr, out DateTime timeStamp))
                    {
                        EventList.Add(new Event(t, ec, timeStamp, description));
                    }
                    else
                    {
                        EventList.Add(new Event(t, ec, timeStamp, description));
                    }
                }
            }
        }

        public void Clear()
        {
            EventList.Clear();
        }

        public int Count
        {
            get { return EventList.Count; }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return EventList.GetEnumerator();
        }

        /// <summary>
        /// Each byte becomes the char with the same code, so 0x41 gives 'A' and 0xE9 gives 'é'. A
        /// multibyte UTF-8 sequence therefore turns into several separate chars rather than one.
        /// </summary>
        private string EventMessageToString(byte[] eventMsg)
        {
            char[] eventChars = new char[eventMsg.Length];
            for(int i=0; i< eventMsg.Length; i++)
            {
                eventChars[i] = (char)eventMsg[i];
            }
            StringBuilder stb = new StringBuilder();
            stb.Append(eventChars);
            return stb.ToString();
        }
    }
}
