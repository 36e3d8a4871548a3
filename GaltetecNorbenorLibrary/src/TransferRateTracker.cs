using System;
using System.Diagnostics;

namespace Galtetec.NorbenorLibrary
{
    /// <summary>
    /// Tracks the average transfer rates for transfers.
    /// </summary>
    public class TransferRateTracker : ITransferRateTracker
    {
        private readonly object _syncLock = new object();
        private int _maxRate;
        private int _averageRate;
        private int _averageRateWeight;
        private long _rateSum;

        public void NotifyRate(int rate)
        {
            lock (_syncLock)
            {
                // The mean of all rates so far, from their sum and count. For example, rates 10 and
                // 20 give 30/2 = 15. Integer division truncates the mean only, never the sum.
                _averageRate = (int)((_rateSum += rate) / ++_averageRateWeight);
                _maxRate = rate > _maxRate ? rate : _maxRate;
            }

            // Reads the fields outside the lock, so the values shown may already be out of date.
            Debug.WriteLine("Updated transfer rate - Average: {0}, Max: {1}", _averageRate, _maxRate);
        }

        /// <summary>
        /// Read without the lock. An int read is atomic, so no torn value is seen.
        /// </summary>
        public Int64 MaxRate { get { return _maxRate; } }
        public Int64 AverageRate { get { return _averageRate; } }
    }
}
