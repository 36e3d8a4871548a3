/*
 * Process-wide singleton that hands out FaspConnection wrappers over the shared FaspManager
 * instance and counts how many are open. A reader-writer lock lets acquisitions run at the same
 * time while each release runs alone. Releasing the last open connection destroys the FaspManager.
 * The count stays correct only when every AcquireConnection is matched by exactly one
 * ReleaseConnection.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Norbenor.Transfer;

namespace Galtetec.NorbenorLibrary
{
    internal class FaspConnectionManager
    {
        private static readonly Lazy<FaspConnectionManager> InstanceContainer =
            new Lazy<FaspConnectionManager>(() => new FaspConnectionManager());

        private readonly ReaderWriterLockSlim _synchronizer;
        /// <summary>
        /// Number of open connections; changed with Interlocked because several acquirers can hold
        /// the read lock at once.
        /// </summary>
        private int _connectionCount;

        private FaspConnectionManager()
        {
            _connectionCount = 0;
            _synchronizer = new ReaderWriterLockSlim();
        }

        public static FaspConnectionManager Instance
        {
            get { return InstanceContainer.Value; }
        }

        public static void SetFaspScpPath(string faspScpPath)
        {
            Norbenor.Transfer.Environment.setFaspScpPath(faspScpPath);
        }

        public FaspConnection AcquireConnection()
        {
            // A read lock is enough because the count uses Interlocked. It still excludes a
            // running release, so no new connection is handed out while the last release is
            // destroying the manager.
            _synchronizer.EnterReadLock();
            try
            {
                var connection = new FaspConnection(FaspManager.getInstance());
                int connectionCount = Interlocked.Increment(ref _connectionCount);
                Debug.WriteLine("Acquired new fasp connection, current connection count: {0}", connectionCount);
                return connection;
            }
            finally
            {
                _synchronizer.ExitReadLock();
            }
        }

        public void ReleaseConnection(FaspConnection connection)
        {
            _synchronizer.EnterWriteLock();
            try
            {
                if (connection == null)
                    throw new ArgumentNullException("connection");
                // Checked before disposing, so an extra release throws without touching the
                // connection or the count.
                if (_connectionCount <= 0)
                    throw new InvalidOperationException("FASP connection manager tried to release too many connections");
                try
                {
                    // The decrement sits in finally so the count drops even if a Disposing handler
                    // throws; e.g. a count of 1 still becomes 0 and the manager is destroyed.
                    connection.Dispose();
                }
                finally
                {
                    int count = Interlocked.Decrement(ref _connectionCount);
                    Debug.WriteLine("Released fasp connection, current connection count: {0}", count);
                    if (count == 0)
                    {
                        Debug.WriteLine("All fasp connections have been released, destroying fasp connection");
                        FaspManager.destroy();
                    }
                }
            }
            finally
            {
                _synchronizer.ExitWriteLock();
            }
        }
    }
}
