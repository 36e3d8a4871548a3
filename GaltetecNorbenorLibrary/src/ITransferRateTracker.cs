namespace Galtetec.NorbenorLibrary
{
    /// <summary>
    /// Tracks the average transfer rates for transfers.
    /// </summary>
    public interface ITransferRateTracker
    {
        void NotifyRate(int rate);
        /// <summary>
        /// Values are in the same units passed to NotifyRate.
        /// </summary>
        long MaxRate { get; }
        long AverageRate { get; }
    }
}
