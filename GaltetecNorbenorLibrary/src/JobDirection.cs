namespace Galtetec.NorbenorLibrary
{
    /// <summary>
    /// The direction of the file transfer.
    /// </summary>
    public enum JobDirection
    {
        /// <summary>
        /// The files are transfering from the local host to the remote host.
        /// </summary>
        Send = 1, // FXFER_UPLOAD

        /// <summary>
        /// The files are transfering to the local host from the remote host.
        /// </summary>
        Receive = 2, // FXFER_DOWNLOAD
    }
}
