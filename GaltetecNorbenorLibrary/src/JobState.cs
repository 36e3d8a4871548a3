namespace Galtetec.NorbenorLibrary
{
    /// <summary>
    /// The state a job is currently.
    /// </summary>
    public enum JobState
    {
        /// <summary>
        /// Queued by SDK, but not running yet.
        /// </summary>
        Submitted,

        /// <summary>
        /// BACKGROUND: The "Authenticating" state of a session waiting for the server application to return with authentication result.
        /// </summary>
        Authenticating,

        /// <summary>
        /// The Session is connecting to the server (fasp_scp in awclient mode). 
        /// </summary>
        Connecting,

        /// <summary>
        /// The session ended with an error.
        /// </summary>
        Failed,

        /// <summary>
        /// The session completed.
        /// </summary>
        Finished,

        /// <summary>
        /// The Session is process (transfer) was started but not transferring yet.
        /// </summary>
        Started,

        /// <summary>
        /// In the process of communication.
        /// </summary>
        Transferring,

        /// <summary>
        /// Paused.
        /// </summary>
        Suspended
    }
}
