/*
 * Defines the result record passed to ReceiveCompleted handlers: an outcome code, optional error
 * text, and the bytes read with their count.
 */
namespace HUMS.ObcuCommunication
{
	public enum ReceiveResponseType {Ok, RequestTimedOut, ConnectionError};
	
	public delegate void ReceiveCompleteEventHandler(object sender, ReceiveCompleteEventArgs  e);
	
	public class ReceiveCompleteEventArgs
	{
		public ReceiveResponseType receiveResult;
		public string              errorMessage;
		public byte[]              receiveMessage;
		public int                 receiveCount = 0;
	}
}
