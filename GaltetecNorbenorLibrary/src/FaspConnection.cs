/*
 * Wraps a FaspManager so that every transfer call first checks that the wrapper is still live and
 * then forwards to the manager unchanged. The held manager reference doubles as the disposed flag.
 * Dispose raises the Disposing event and then drops the reference, and after that each forwarding
 * method throws ObjectDisposedException. FaspConnectionManager creates and disposes these wrappers
 * and keeps count of them.
 */
using System;
using System.Collections;
using Norbenor.Transfer;

namespace Galtetec.NorbenorLibrary
{
    // Wrapper around FaspManager that allows transfers and upload/transfer speed changes,
    // tracks connection disposability
    internal class FaspConnection : IDisposable
    {
        /// <summary>
        /// Null once disposed; IsDisposed and CheckManager both read this field, and it is the only
        /// disposal state.
        /// </summary>
        private FaspManager _manager;

        public FaspConnection(FaspManager manager)
        {
            if (manager == null) 
                throw new ArgumentNullException("manager");
            
            _manager = manager;
        }

        public bool IsDisposed
        {
            get { return _manager == null; }
        }

        public ICollection GetSessionIdList()
        {
            CheckManager();
            return _manager.getSessionIDList();
        }
        
        public SessionStats GetSessionStats(string jobId)
        {
            CheckManager();
            return _manager.getSessionStats(jobId);
        }
        
        public void AddJobListener(string jobId, FileTransferListener listener)
        {
            CheckManager();
            _manager.addJobListener(jobId, listener);
        }

        public string StartTransfer(JobOrder order, FileTransferListener listener)
        {
            CheckManager();
            return _manager.startTransfer(order, listener);
        }

        public void AddListener(TransferListener listener)
        {
            CheckManager();
            _manager.addListener(listener);
        }
        
        public void RemoveListener(TransferListener listener)
        {
            CheckManager();
            _manager.removeListener(listener);
        }
        
        public void RemoveJobListener(string jobId, FileTransferListener listener)
        {
            CheckManager();
            _manager.removeJobListener(jobId, listener);
        }

        public void CancelTransfer(string jobId)
        {
            CheckManager();
            _manager.cancelTransfer(jobId);
        }
        
        public void SetRate(string jobId, int targetRateKbps, int minRateKbps, Policy policy)
        {
            CheckManager();
            _manager.setRate(jobId, targetRateKbps, minRateKbps, policy);
        }

        /// <summary>
        /// Guard that each forwarding method calls first, so a call after Dispose fails here
        /// instead of reaching the manager.
        /// </summary>
        public void CheckManager()
        {
            if (_manager == null)
                throw new ObjectDisposedException(null);
        }

        public void Dispose()
        {
            // Disposing is raised before the reference is cleared, so handlers such as those
            // Job.WaitAsync attaches still see the connection as not disposed. The local copy
            // stops a concurrent unsubscribe from nulling the delegate between the check and the
            // call.
            var disposing = Disposing;
            if (disposing != null)
                disposing(this, EventArgs.Empty);
            _manager = null;
        }

        public event EventHandler Disposing;
    }
}
