namespace Galtetec.NorbenorLibrary
{
    /// <summary>
    /// Event args for a file-level progress report
    /// </summary>
    public class ProgressEventArgs : FileEventArgs
    {
        public ProgressEventArgs(
            string id,
            JobState state,
            string cookie,
            string eventType,
            string fileName,
            FileState fileState,
            ulong totalBytes,
            ulong writtenBytes,
            long totalFileBytes,
            long fileWrittenBytes)
            : base(id, state, cookie, eventType, fileName, fileState)
        {
            // Job progress is measured against the pre-calculated job size. For example, 250
            // written of 1000 gives 25.0.
            TotalProgress = Utility.CalculateProgress(totalBytes, writtenBytes);
            // The file sizes arrive as long and are cast to ulong. Zero total gives 0 rather than
            // a division error.
            FileProgress = Utility.CalculateProgress((ulong)totalFileBytes, (ulong)fileWrittenBytes);

            TotalBytes = totalBytes;
            WrittenBytes = writtenBytes;
        }

        /// <summary>
        /// Percentage of job completion out of 100%
        /// </summary>
        public double TotalProgress { get; private set; }

        /// <summary>
        /// Percentage of file completion out of 100%
        /// </summary>
        public double FileProgress { get; private set; }

        /// <summary>
        /// Bytes to be transferered in the job
        /// </summary>
        public ulong TotalBytes { get; private set; }

        /// <summary>
        /// Bytes already transferered in the job
        /// </summary>
        public ulong WrittenBytes { get; private set; }
    }
}
