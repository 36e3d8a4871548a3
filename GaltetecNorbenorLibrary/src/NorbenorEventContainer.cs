/*
 * Receives transfer callbacks and fans each one out as a typed .NET event. For every callback it
 * first lets the subclass update its state through OnEvent. It then picks the event that matches
 * the TransferEvent kind, builds its arguments through Utility, and raises the catch-all JobEvent
 * followed by that specific event. Any exception thrown along the way, whether by OnEvent,
 * argument building or a subscriber, is passed to OnEventError instead of returning to the caller.
 */
using System;
using Norbenor.Transfer;

namespace Galtetec.NorbenorLibrary
{
    public abstract class NorbenorEventContainer : SynchronizedObject, FileTransferListener, TransferListener
    {
        void FileTransferListener.fileSessionEvent(TransferEvent @event, SessionStats sessionStats, FileStats fileStats)
        {
            try
            {
                // Called before the switch so that subscribers of every event below see state
                // already updated from this callback.
                OnEvent(@event, sessionStats, fileStats);
                switch (@event)
                {
                    case TransferEvent.FILEERROR:
                        // Each case passes the enum name, e.g. FILEERROR, as the EventType string
                        // of the arguments.
                        RaiseEvent(FileError, Utility.CreateFileErrorEvent(sessionStats, fileStats, @event.ToString()));
                        break;
                    case TransferEvent.FILESTART:
                        RaiseEvent(FileStart, Utility.CreateFileEvent(sessionStats, fileStats, @event.ToString()));
                        break;
                    case TransferEvent.FILESTOP:
                        RaiseEvent(FileStop, Utility.CreateFileEvent(sessionStats, fileStats, @event.ToString()));
                        break;
                    case TransferEvent.MODIFIED:
                        RaiseEvent(RateModification, Utility.CreateRateModificationEvent(sessionStats, @event.ToString()));
                        break;
                    case TransferEvent.SESSIONERROR:
                        RaiseEvent(SessionError, Utility.CreateSessionErrorEvent(sessionStats, @event.ToString()));
                        break;
                    case TransferEvent.SESSIONSTART:
                        RaiseEvent(SessionStart, Utility.CreateJobEvent(sessionStats, @event.ToString()));
                        break;
                    case TransferEvent.SESSIONSTOP:
                        RaiseEvent(SessionStop, Utility.CreateJobEvent(sessionStats, @event.ToString()));
                        break;
                    case TransferEvent.STATS:
                        RaiseEvent(Progress, Utility.CreateProgressEvent(sessionStats, fileStats, @event.ToString()));
                        break;
                    case TransferEvent.CONNECTING:
                        RaiseEvent(Connecting, Utility.CreateJobEvent(sessionStats, @event.ToString()));
                        break;
                    default:
                        // Unrecognized kinds only trip a debug assertion; no event is raised for
                        // them, and release builds ignore them entirely.
                        System.Diagnostics.Debug.Assert(false, "Unknown TransferEvent",
                                                        "event: {0}", @event);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps a failing handler from unwinding into the transfer library's
                // callback; later handlers in the same delegate list do not run.
                OnEventError(@event, ex);
            }
        }

        private void RaiseEvent<TArgs>(EventHandler<TArgs> @event, TArgs eventArgs)
            where TArgs : JobEventArgs
        {
            // JobEvent is copied to a local so an unsubscribe on another thread between the null
            // check and the call cannot cause a NullReferenceException; @event is already a copy.
            var allJobEvent = JobEvent;
            // JobEvent runs before the specific event, so a handler that throws here also prevents
            // the specific event from being raised.
            if (allJobEvent != null)
            {
                allJobEvent(this, eventArgs);
            }
            if (@event != null)
            {
                @event(this, eventArgs);
            }
        }
        
        protected abstract void OnEvent(TransferEvent @event, SessionStats sessionStats, FileStats fileStats);
        
        protected abstract void OnEventError(TransferEvent @event, Exception ex);
        
        /// <summary>
        /// Raised for every recognized callback, in addition to the kind-specific event.
        /// </summary>
        public event EventHandler<JobEventArgs> JobEvent;

        public event EventHandler<JobEventArgs> Connecting;

        public event EventHandler<JobEventArgs> SessionStart;

        public event EventHandler<JobEventArgs> SessionStop;

        public event EventHandler<JobErrorEventArgs> SessionError;

        public event EventHandler<ProgressEventArgs> Progress;

        public event EventHandler<JobRateModificationEventArgs> RateModification;

        public event EventHandler<FileErrorEventArgs> FileError;

        public event EventHandler<FileEventArgs> FileStart;
       
        public event EventHandler<FileEventArgs> FileStop;
        
    }
}
