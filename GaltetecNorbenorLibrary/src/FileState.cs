namespace Galtetec.NorbenorLibrary
{
    /// <summary>
    /// The state of a file within a transfer <see cref="IJob"/>.
    /// </summary>
    public enum FileState
    {
        /// <summary>
        /// The file failed to transfer completely.
        /// </summary>
        Failed,

        /// <summary>
        /// The file was successfully transfered.
        /// </summary>
        Finished,

        /// <summary>
        /// The file is currently transferring.
        /// </summary>
        Transferring,
    }
}
