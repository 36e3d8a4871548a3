namespace Galtetec.NorbenorLibrary
{
    /// <summary>
    /// The priority of an Norbenor transfer.
    /// </summary>
    public enum JobPriority
    {
        /// <summary>
        /// The transfer gets top priority.
        /// If used in conjunction with a TargetRate, then the transfer should be at least the target rate.
        /// </summary>
        High = 0, //zEASE Priority

        /// <summary>
        /// Normal congestion control policy that shares bandwidth equally with TCP while trying to fully utilize available bandwidth
        /// </summary>
        Normal = 1, //AGGRESSIVE

        /// <summary>
        /// Try to achieve a minimum data rate where possible, but give up any excess bandwidth to other transfers
        /// </summary>
        Fixed = 2, //TARGET_RATE - Target Rate 

        /// <summary>
        /// No preference is given for any other transfer.
        /// </summary>
        Low = 3, //DISABLE
    }
}
