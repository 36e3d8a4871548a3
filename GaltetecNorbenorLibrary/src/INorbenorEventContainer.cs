using System;

namespace Galtetec.NorbenorLibrary
{
    /// <summary>
    /// Contains all of the events that can be raised as a result of a Job.
    /// </summary>
    public interface INorbenorEventContainer
    {
        /// <summary>
        /// During data transfer, norbenor-supported events return a JSON-format message.
        /// </summary>
        event EventHandler<JobEventArgs> JobEvent;

        /// <summary>
        /// Fired during Norbenor connection.
        /// </summary>
        event EventHandler<JobEventArgs> Connecting;

        /// <summary>
        /// Fired when the transfer or asynchronous call is starting.
        /// </summary>
        event EventHandler<JobEventArgs> SessionStart;

        /// <summary>
        /// Fired when the transfer or asynchronous call is completed.
        /// </summary>
        event EventHandler<JobEventArgs> SessionStop;

        /// <summary>
        /// Norbenor error (in use for API).
        /// For example, an overwrite restriction, where JSON Session {id} reports another Session is already writing to this file.
        /// </summary>
        event EventHandler<JobErrorEventArgs> SessionError;


        /// <summary>
        /// Note that this precedes the <c>file</c> event and can
        /// be used to determine how much of the file has been sent.
        /// Reports a second during the transfer all the entire transfer
        /// is done.
        /// </summary>
        event EventHandler<ProgressEventArgs> Progress;

        /// <summary>
        /// Fired when the transfer rate changes.
        /// This could be because the user set the new minimum or target rate.
        /// Note that modifying rates will not take effect until the current speed has equilibriated.
        /// </summary>
        event EventHandler<JobRateModificationEventArgs> RateModification;

        /// <summary>
        /// Fires during connection phase (asynchronous).
        /// It can be used to indicate the intended destination (which is useful in error reports), and to show the initial size of the file.
        /// </summary>
        event EventHandler<FileErrorEventArgs> FileError;

        /// <summary>
        /// Fires when a file begins transefering.
        /// </summary>
        event EventHandler<FileEventArgs> FileStart;

        /// <summary>
        /// Fires when a file completes transfering.
        /// </summary>
        event EventHandler<FileEventArgs> FileStop;
    }
}
