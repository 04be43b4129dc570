/*
 * Wraps one serial port opened at 8 data bits, no parity, one stop bit and no handshaking, and
 * runs a background thread that polls it every 5 ms and raises ReceiveCompleted for each chunk of
 * bytes it reads. Send discards pending input, writes the data and, for a nonzero timeout, arms a
 * one-shot timer. When the timer fires it sets a shared flag, and the worker, once it finds no
 * bytes waiting, raises a RequestTimedOut event and disarms the timer. Read exceptions become
 * ConnectionError events. Close stops the worker and then disposes the timer and port; Reset
 * closes and reopens with the stored name and baud.
 */
using System;
using System.Threading;
using System.IO.Ports;
using HUMS.ErrorLog;

namespace HUMS.ObcuCommunication
{
	/// <summary>
	/// A Serial Communications Link with the ability to transmit and receive messages on a
    /// rs232/rs485/rs422 serial port
	/// </summary>
	public class SerialCommLink
	{
        /// <summary>
        /// Created disarmed with due time -1, armed by Send, and disarmed by ClearTimer or by the
        /// worker after it reports a timeout.
        /// </summary>
        private Timer ReceiveTimeoutTimer;

        public event ReceiveCompleteEventHandler ReceiveCompleted;

        /// <summary>
        /// Runs on a thread-pool thread and only raises the flag; the worker thread is what reports
        /// the timeout.
        /// </summary>
        private void Timeout( object stateInfo )
        {
            receiveTimeout = true;
        }

        private HUMS_ErrorLog log = new HUMS_ErrorLog();
        private SerialPort port    = null;
        private string name        = null;
        private int baud           = 0;
        private Thread RxThread    = null;
        private object tag         = null;
        /// <summary>
        /// Shared by the timer callback, the worker, Send and ClearTimer.
        /// </summary>
        private bool  receiveTimeout = false;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="SerialCommLink"/> class.
		/// </summary>
		/// <param name="PortName">Name of the port.</param>
		/// <param name="BaudRate">The baud rate.</param>
		public SerialCommLink( string PortName, int BaudRate )
		{
            name = PortName;
            baud = BaudRate;
            // The port opens here, so a failure surfaces as an ApplicationException from the
            // constructor.
            Open( name, baud );
		}

        /// <summary>
        /// Resets the connection
        /// </summary>
        public void Reset()
        {
            Close();
            Open( name, baud );
        }

        private void Open( string PortName, int BaudRate )
		{
			try
			{

				this.port             = new SerialPort( PortName, BaudRate );
                port.DataBits         = 8;
                port.Parity           = Parity.None;
                port.StopBits         = StopBits.One;
                // -1 means no timeout, but the worker only reads bytes that BytesToRead has
                // already counted.
                port.ReadTimeout      = -1;
                port.ReadBufferSize   = 8192;
                port.WriteTimeout     = -1;
                port.WriteBufferSize  = 8192;
                port.DtrEnable        = false;
                port.Handshake        = Handshake.None;
                port.RtsEnable        = false;
				port.Open();
                // The timer is created before StartReceive because the worker uses it.
                ReceiveTimeoutTimer = new Timer( new TimerCallback( Timeout ), null, -1, -1 );
                StartReceive();
			}
			catch( Exception err )
			{
                // Releases whatever was opened before the failure, then rethrows with the text
                // returned by the log.
                Close();
				throw new ApplicationException ( log.LogMessage( err, "Serial Port Open Fail : {0}", PortName ) );
			}
		}

        private void StartReceive()
        {
            // Stops any running worker first, so two threads never read the same port.
            this.EndReceive();
            RxThread = new Thread( this.ReceiveWorker );
            RxThread.Start();
        }

        private void EndReceive()
        {
            if ( RxThread != null )
            {
                // The worker catches the abort and ends its loop; Join waits at most 100 ms for
                // it.
                RxThread.Abort();
                RxThread.Join( 100 );
                RxThread = null;
            }
        }

		/// <summary>
		/// Gets or sets the tag.
		/// </summary>
		/// <value>The tag.</value>
		public object Tag
		{
			get { return tag; }
			set { tag = value; }
		}

		/// <summary>
		/// Closes this instance.
		/// </summary>
		public void Close()
		{
            // The worker goes first because it uses both the timer and the port disposed below.
            this.EndReceive();

            if ( ReceiveTimeoutTimer != null )
            {
                ReceiveTimeoutTimer.Dispose();
                ReceiveTimeoutTimer = null;
            }

			if( port != null )
			{
				port.Close();
                port.Dispose();
				port = null;
			}
		}

        public void ClearTimer()
        {
            // Without this, a timer armed by Send keeps running after a reply arrives, and a
            // RequestTimedOut event is still raised once it expires while the port is quiet.
            receiveTimeout = false;
            if ( ReceiveTimeoutTimer != null )
            {
                ReceiveTimeoutTimer.Change( -1, -1 );
            }
        }

        public void FlushRx()
        {
            // Discards buffered input so stale bytes are not reported as the reply to the next
            // Send.
            port.ReadExisting();
        }

		/// <summary>
		/// Background loop that reads incoming data and raises ReceiveCompleted.
		/// </summary>
		private void ReceiveWorker()
		{
			ReceiveCompleteEventArgs ea = null;
			int len = 0;
			bool run = true;

			while( run )
			{
				ea = new ReceiveCompleteEventArgs();
				try
				{
					len = port.BytesToRead;
					// Waits, checking every 5 ms, until bytes arrive or the timeout flag is set.
					while( len == 0 && !receiveTimeout )
					{
						Thread.Sleep( 5 );
						len = port.BytesToRead;
					}
					if ( len == 0 )
					{
						// Clearing the flag and disarming the timer makes one expiry yield a
						// single timeout event.
						receiveTimeout = false;
                        ReceiveTimeoutTimer.Change( -1, -1 );
					}

					if( len > 0 )
					{
						ea.receiveCount      = len;
						// Each event gets a new array, so handlers never see it overwritten by a
						// later read.
						ea.receiveMessage    = new byte[ea.receiveCount];
						ea.receiveResult     = ReceiveResponseType.Ok;
						ea.errorMessage      = null;

						port.Read( ea.receiveMessage, 0, len );
                        len = 0;
					}
					else
					{
						ea.receiveCount   = 0;
						ea.receiveMessage = null;
						ea.receiveResult  = ReceiveResponseType.RequestTimedOut;
						ea.errorMessage   = null;
					}
				}
				catch( ThreadAbortException )
				{
					// Cancels the rethrow of the abort; run set to false ends the loop without
					// raising an event.
					Thread.ResetAbort();
					run = false;
				}
				catch( Exception err )
				{
					// read error
					ea.receiveCount   = 0;
					ea.receiveResult  = ReceiveResponseType.ConnectionError;
					ea.receiveMessage = null;
					ea.errorMessage   = err.Message;
					Thread.Sleep( 1000 );	// a failing port is read again after a second, not at once
				}
				// Handlers run on the worker thread, and no polling happens until they return.
				if( run && ReceiveCompleted != null )
					ReceiveCompleted( this, ea );
			}
		}
		
		/// <summary>
		/// Sends the specified data.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <param name="responseTimeoutSecs">The response timeout secs.</param>
		/// <returns></returns>
		public bool Send( byte[] data, int responseTimeoutSecs )
		{
			bool success = true;
			
			try
			{
                // Clears any leftover timeout so the worker does not report it against this new
                // command.
                receiveTimeout = false;
                FlushRx();

                port.Write( data, 0, data.Length );
                
			}
			catch( Exception err )
			{
				success = false;
				// On failure the error is logged, no timer is armed, and false is returned.
				log.LogMessage( err, "Error Sending '{0}',  Command is being Aborted.", name );
			}
			
			if ( success && responseTimeoutSecs != 0 )
			{
                // One-shot: 3 seconds gives Change(3000, -1), firing once after 3000 ms; with 0 no
                // timer runs and the worker waits indefinitely.
                ReceiveTimeoutTimer.Change( responseTimeoutSecs * 1000, -1 );
			}
			return success;
		}
	}
}
