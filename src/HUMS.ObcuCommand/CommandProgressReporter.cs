/*
 * Routes command progress reports to a single callback supplied at construction. Callers either
 * send a text message, which is wrapped as an in-progress event with this reporter as sender, or
 * forward event args they built themselves.
 */
using System;
namespace HUMS.ObcuCommand
{
    public enum CommandProgressType
    {
	    CommandInProgress,
        CommandAborted,
	    CommandFailed,
	    CommandTerminated,
	    CommandComplete,
        CommandProgressClear,
        CommandInvalid
    }

    public class CommandProgressEventArgs
    {
        public bool LastCommand;
        public CommandProgressType progressResult;
        public string Message;
    }

    public delegate void CommandProgressEventHandler(object sender, CommandProgressEventArgs e);

    public class CommandProgressReporter
    {
        /// <summary>
        /// May be null, in which case every report is dropped.
        /// </summary>
        CommandProgressEventHandler _progress = null;

        // Constructor for CommandProgressReporter class object
        public CommandProgressReporter(CommandProgressEventHandler eventCB)
        {
            _progress = eventCB;            
        }

        // Method to report command progrss to call back interface.
        public void ReportProgress(string msg)
        {
            if(_progress != null)
            {
                CommandProgressEventArgs eventArgs = new CommandProgressEventArgs();
                // LastCommand stays at its default of false on this path.
                eventArgs.progressResult = CommandProgressType.CommandInProgress;
                eventArgs.Message = msg;
                _progress(this, eventArgs);
            }
        }

        public void ReportProgress(Object sender, CommandProgressEventArgs e)
        {
            if (_progress != null)
            {
                // The caller's sender and args pass through unchanged, so any progress type can be
                // reported here.
                _progress(sender, e);
            }
        }     
    }    
}
