/*
 * Base class that guards a subclass's shared state with one reader-writer lock per instance. A
 * subclass passes a callback to Lock, which runs it under the upgradeable read lock. Inside, the
 * callback can call UpgradeForWrite on the object it receives to take the write lock for a nested
 * writer. Only one thread holds upgradeable mode at a time, so Lock calls on one instance run one
 * after another.
 */
using System;
using System.Threading;

namespace Galtetec.NorbenorLibrary
{
    public class SynchronizedObject
    {
        /// <summary>
        /// Timeout in milliseconds, about 16.7 minutes, after which a lock attempt throws
        /// TimeoutException instead of waiting on.
        /// </summary>
        private const int LOCK_TIMEOUT = 999999;

        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        protected T Lock<T>(Func<IReadLock<T>, T> reader)
        {
            // The default no-recursion policy makes a nested Lock call on the same thread throw.
            if (!_lock.TryEnterUpgradeableReadLock(LOCK_TIMEOUT)) throw new TimeoutException("Thread lock timed out, possible deadlock.");
            try
            {
                return reader(new ReadLock<T>(_lock));
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }
        }

        protected void Lock(Action<IReadLock> reader)
        {
            if (!_lock.TryEnterUpgradeableReadLock(LOCK_TIMEOUT)) throw new TimeoutException("Thread lock timed out, possible deadlock.");
            try
            {
                reader(new ReadLock(_lock));
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }
        }

        private class ReadLock<T> : IReadLock<T>
        {
            private readonly ReaderWriterLockSlim _readWriteLock;

            public ReadLock(ReaderWriterLockSlim readWriteLock)
            {
                _readWriteLock = readWriteLock;
            }

            public T UpgradeForWrite(Func<T> writer)
            {
                // Entering write mode from upgradeable mode waits for plain readers to leave; the
                // upgradeable lock stays held until Lock returns.
                if (!_readWriteLock.TryEnterWriteLock(LOCK_TIMEOUT)) throw new TimeoutException("Thread lock timed out, possible deadlock.");
                try
                {
                    return writer();
                }
                finally
                {
                    _readWriteLock.ExitWriteLock();
                }
            }
        }

        private class ReadLock : IReadLock
        {
            private readonly ReaderWriterLockSlim _readWriteLock;

            public ReadLock(ReaderWriterLockSlim readWriteLock)
            {
                _readWriteLock = readWriteLock;
            }

            public void UpgradeForWrite(Action writer)
            {
                if (!_readWriteLock.TryEnterWriteLock(LOCK_TIMEOUT)) throw new TimeoutException("Thread lock timed out, possible deadlock.");
                try
                {
                    writer();
                }
                finally
                {
                    _readWriteLock.ExitWriteLock();
                }
            }
        }

        protected interface IReadLock<T>
        {
            T UpgradeForWrite(Func<T> writer);
        }

        protected interface IReadLock
        {
            void UpgradeForWrite(Action writer);
        }
    }
}
