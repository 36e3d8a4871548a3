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

        public void NotifyRate(int rate)
        {
            lock (_syncLock)
            {
                // The weight is incremented before the division, giving a running mean. For
                // example, avg 10, weight 1 and rate 20 gives (10*1+20)/2 = 15. Integer division
                // truncates.
                _averageRate = (_averageRate * _averageRateWeight++ + rate) / _averageRateWeight;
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
