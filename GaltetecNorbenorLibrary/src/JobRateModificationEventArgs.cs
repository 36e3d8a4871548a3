namespace Galtetec.NorbenorLibrary
{
    /// <summary>
    /// Event args for when a transfer's rate has been modified.
    /// </summary>
    public class JobRateModificationEventArgs : JobEventArgs
    {
        /// <summary>
        /// Both rates are in kbps. The priority is already mapped from the SDK policy.
        /// </summary>
        public JobRateModificationEventArgs(string id, JobState state, string cookie, string eventType, ulong targetRate, ulong minRate, JobPriority priority)
            : base(id, state, cookie, eventType)
        {
            TargetRate = targetRate;
            MinRate = minRate;
            Priority = priority;
        }

        /// <summary>
        /// Kbps
        /// </summary>
        public ulong TargetRate { get; private set; }

        /// <summary>
        /// Kbps
        /// </summary>
        public ulong MinRate { get; private set; }

        /// <summary>
        /// Priority relative to other transfers
        /// </summary>
        public JobPriority Priority { get; private set; }
    }
}
