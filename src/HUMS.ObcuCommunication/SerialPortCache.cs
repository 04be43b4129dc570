/*
 * Keeps one SerialCommLink per port name in a static sorted list, so repeated requests for a port
 * reuse its open link. GetSerialPort creates and stores a link on the first request;
 * FreeSerialPort closes it and drops the entry.
 */
using System;
using System.Collections.Generic;

namespace HUMS.ObcuCommunication
{
	public class SerialPortCache
	{
		private class SerialPortCacheElement
		{
            public SerialCommLink  port;
            public DateTime        lastAccess;
		}
		static SortedList<string , SerialPortCacheElement> portCacheList = new SortedList<string,SerialPortCacheElement>();

        public static bool PortIsInCache( string portName )
        {
            return portCacheList.ContainsKey( portName );
        }

        /// <summary>
        /// baudRate only matters on first request: after ("COM1", 9600), a call with ("COM1",
        /// 19200) returns the 9600 link.
        /// </summary>
        public static SerialCommLink GetSerialPort( string portName, int baudRate )
        {
        	SerialCommLink port = null;
        	SerialPortCacheElement el = null;
        	
        	if( portCacheList.ContainsKey( portName ) )
        	{
        	    el = portCacheList[portName];
    			el.lastAccess = DateTime.Now;
    			port = el.port;
        	}
        	else
        	{
        	    el = new SerialPortCacheElement(); 
        		// If opening throws, nothing is added to the list.
        		port = new SerialCommLink( portName, baudRate );
                el.port = port;
				el.lastAccess = DateTime.Now;
				portCacheList.Add( portName, el );
        	}
        	return port;
        }
        
        public static void FreeSerialPort( string portName )
        {
            if( portCacheList.ContainsKey( portName ) )
            {
                SerialCommLink port = portCacheList[portName].port;
            	port.Close();
                // Removing the entry makes the next GetSerialPort for this name open a new link.
                portCacheList.Remove(portName);
            }
        }
	}
}
