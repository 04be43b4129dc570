/*
 * Passes a selected device index to one callback supplied at construction, either wrapping a bare
 * index with this handler as sender or forwarding caller-built args.
 */
using System;

namespace HUMS.ObcuCommand
{
    public class SelectDeviceEventArgs
    {
        public int indexToSet;
    }

    public delegate void SetDeviceIdentityEventHandler(Object sender, SelectDeviceEventArgs e);

    public class SelectedDeviceHandler
    {
        /// <summary>
        /// When null, both UpdateId overloads do nothing.
        /// </summary>
        SetDeviceIdentityEventHandler _handler = null;

        // Constructor for SelectedDeviceHandler class object
        public SelectedDeviceHandler(SetDeviceIdentityEventHandler eventCB)
        {
            _handler = eventCB;
        }

        // Method to report the selected device index to call back interface.
        public void UpdateId(int index)
        {
            if (_handler != null)
            {
                SelectDeviceEventArgs eventArgs = new SelectDeviceEventArgs();
                eventArgs.indexToSet = index;
                _handler(this, eventArgs);
            }
        }

        public void UpdateId(Object sender, SelectDeviceEventArgs e)
        {
            if (_handler != null)
            {
                // Sender and args are forwarded as given, and the index is not checked against any
                // range.
                _handler(sender, e);
            }
        }
    }
}
