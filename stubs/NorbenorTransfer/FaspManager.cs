// Stand-in for the Norbenor.Transfer SDK, which can't be had: the transfer manager, with only the
// members that Galtetec.NorbenorLibrary calls. Each session copies its files for real over SFTP
// with SSH.NET on a worker thread of its own; it starts no transfer program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Norbenor.Transfer
{
    public class FaspManager
    {
        private static readonly object InstanceLock = new object();
        private static FaspManager _instance;

        private readonly object _lock = new object();
        private readonly Dictionary<string, TransferSession> _sessions = new Dictionary<string, TransferSession>();
        private readonly List<TransferListener> _listeners = new List<TransferListener>();

        private FaspManager()
        {
        }

        public static FaspManager getInstance()
        {
            lock (InstanceLock)
            {
                return _instance ?? (_instance = new FaspManager());
            }
        }

        /// <summary>
        /// Cancels the running sessions and drops the manager; the next getInstance makes a new one.
        /// </summary>
        public static void destroy()
        {
            FaspManager manager;
            lock (InstanceLock)
            {
                manager = _instance;
                _instance = null;
            }
            if (manager == null) return;
            lock (manager._lock)
            {
                foreach (var session in manager._sessions.Values)
                    session.Cancel();
            }
        }

        public string startTransfer(JobOrder order, FileTransferListener listener)
        {
            var session = new TransferSession(this, order);
            lock (_lock)
            {
                _sessions.Add(session.Id, session);
                session.Listeners.Add(listener);
            }
            session.Start();
            return session.Id;
        }

        public ICollection getSessionIDList()
        {
            lock (_lock)
            {
                return _sessions.Keys.ToList();
            }
        }

        public SessionStats getSessionStats(string sessionId)
        {
            return Find(sessionId).CopyStats();
        }

        public void addJobListener(string sessionId, FileTransferListener listener)
        {
            lock (_lock)
            {
                Find(sessionId).Listeners.Add(listener);
            }
        }

        public void removeJobListener(string sessionId, FileTransferListener listener)
        {
            lock (_lock)
            {
                Find(sessionId).Listeners.Remove(listener);
            }
        }

        public void addListener(TransferListener listener)
        {
            lock (_lock)
            {
                _listeners.Add(listener);
            }
        }

        public void removeListener(TransferListener listener)
        {
            lock (_lock)
            {
                _listeners.Remove(listener);
            }
        }

        public void cancelTransfer(string sessionId)
        {
            Find(sessionId).Cancel();
        }

        public void setRate(string sessionId, int targetRateKbps, int minRateKbps, Policy policy)
        {
            Find(sessionId).SetRate(targetRateKbps, minRateKbps, policy);
        }

        private TransferSession Find(string sessionId)
        {
            lock (_lock)
            {
                TransferSession session;
                if (sessionId == null || !_sessions.TryGetValue(sessionId, out session))
                    throw new FaspManagerException("Unknown session: " + sessionId);
                return session;
            }
        }

        /// <summary>
        /// Runs on the session's worker thread, outside every lock. Each listener gets its own copy
        /// of the stats.
        /// </summary>
        internal void Raise(TransferSession session, TransferEvent @event, FileStats fileStats)
        {
            List<FileTransferListener> listeners;
            lock (_lock)
            {
                listeners = _listeners.Cast<FileTransferListener>().Concat(session.Listeners).ToList();
            }
            foreach (var listener in listeners)
                listener.fileSessionEvent(@event, session.CopyStats(), fileStats == null ? null : fileStats.Copy());
        }
    }

    internal class TransferSession
    {
        private const int InvalidCredentialsErrorCode = 19;
        private const int CancelledErrorCode = 28;
        private const int OtherErrorCode = -1;
        private const int ChunkSize = 8192;

        private readonly FaspManager _manager;
        private readonly JobOrder _order;
        private readonly SessionStats _stats;
        private readonly object _lock = new object();
        private readonly Stopwatch _elapsed = new Stopwatch();
        private bool _cancelled;
        private bool _rateChanged;
        private long _bytesAtRate;
        private TimeSpan _rateSince;
        private string _lastFileError;
        private SftpClient _sftp;

        public TransferSession(FaspManager manager, JobOrder order)
        {
            _manager = manager;
            _order = order;
            _stats = new SessionStats
            {
                Id = Guid.NewGuid().ToString(),
                State = SessionState.Submitted,
                SourcePaths = string.Join(";", order.Source.Paths),
                DestPath = order.Destination.Paths.FirstOrDefault(),
                Cookie = order.Params.cookie,
                Remote = order.Source is RemoteFileLocation,
                TargetRateKbps = (ulong)order.Params.targetRateKbps,
                MinRateKbps = (ulong)order.Params.minimumRateKbps,
                // a transfer holds its target rate
                Policy = Policy.Fixed
            };
            Listeners = new List<FileTransferListener>();
        }

        public string Id
        {
            get { return _stats.Id; }
        }

        // guarded by the manager's lock
        public List<FileTransferListener> Listeners { get; private set; }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "Transfer " + Id }.Start();
        }

        public SessionStats CopyStats()
        {
            lock (_lock)
            {
                return _stats.Copy();
            }
        }

        public void Cancel()
        {
            lock (_lock)
            {
                _cancelled = true;
                Monitor.PulseAll(_lock);
            }
        }

        public void SetRate(int targetRateKbps, int minRateKbps, Policy policy)
        {
            lock (_lock)
            {
                _stats.TargetRateKbps = (ulong)targetRateKbps;
                _stats.MinRateKbps = (ulong)minRateKbps;
                _stats.Policy = policy;
                _rateChanged = true;
                Monitor.PulseAll(_lock);
            }
        }

        private void Run()
        {
            _elapsed.Start();
            try
            {
                SetState(SessionState.Connecting);
                Raise(TransferEvent.CONNECTING, null);
                var remote = (RemoteFileLocation)(_stats.Remote ? _order.Source : _order.Destination);
                _sftp = new SftpClient(remote.Host, _order.Params.tcpPort, remote.User, remote.Password);
                try
                {
                    _sftp.Connect();
                }
                catch (SshAuthenticationException e)
                {
                    Fail(InvalidCredentialsErrorCode, e.Message);
                    return;
                }

                var sizes = _order.Source.Paths.Select(path => Length(_stats.Remote, path)).ToList();
                lock (_lock)
                {
                    _stats.PreCalcTotalFiles = (ulong)sizes.Count;
                    _stats.PreCalcTotalBytes = (ulong)sizes.Sum();
                    _stats.State = SessionState.Started;
                }
                Raise(TransferEvent.SESSIONSTART, null);
                SetState(SessionState.Transferring);

                for (var i = 0; i < sizes.Count; i++)
                {
                    if (!CopyFile(_order.Source.Paths[i], sizes[i]))
                    {
                        Fail(CancelledErrorCode, "The transfer was cancelled.");
                        return;
                    }
                }

                if (_lastFileError != null)
                {
                    Fail(OtherErrorCode, _lastFileError);
                    return;
                }
                SetState(SessionState.Finished);
                Raise(TransferEvent.SESSIONSTOP, null);
            }
            catch (Exception e)
            {
                Fail(OtherErrorCode, e.Message);
            }
            finally
            {
                if (_sftp != null) _sftp.Dispose();
            }
        }

        /// <summary>
        /// Copies one file into the destination directory; returns false once the session is
        /// cancelled.
        /// </summary>
        private bool CopyFile(string source, long size)
        {
            var destinationRemote = !_stats.Remote;
            var destination = Path.Combine(_stats.DestPath, Path.GetFileName(source));
            var file = new FileStats { name = source, state = FileState.Transferring, sizeBytes = size };
            Raise(TransferEvent.FILESTART, file);
            try
            {
                long offset = 0;
                var exists = Exists(destinationRemote, destination);
                if (exists)
                {
                    var existing = Length(destinationRemote, destination);
                    if (_order.Params.overwritePolicy == OverwritePolicy.Diff && existing == size)
                        offset = size;
                    else if (_order.Params.overwritePolicy == OverwritePolicy.Diff && _order.Params.resumeCheck == Resume.SparseFileCheck && existing < size)
                        offset = existing;
                }
                file.writtenBytes = offset;
                AddWritten(offset, 0);

                if (offset < size || !exists)
                {
                    using (var input = Open(_stats.Remote, source, FileMode.Open, FileAccess.Read))
                    using (var output = Open(destinationRemote, destination, offset > 0 ? FileMode.Open : FileMode.Create, FileAccess.Write))
                    {
                        input.Seek(offset, SeekOrigin.Begin);
                        output.Seek(offset, SeekOrigin.Begin);
                        var buffer = new byte[ChunkSize];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            file.writtenBytes += read;
                            AddWritten(read, read);
                            Raise(TransferEvent.STATS, file);
                            if (!Throttle(read)) return false;
                        }
                    }
                }

                file.state = FileState.Finished;
                lock (_lock) _stats.FilesComplete++;
                Raise(TransferEvent.FILESTOP, file);
            }
            catch (Exception e)
            {
                file.state = FileState.Failed;
                file.errCode = OtherErrorCode;
                file.errDescription = _lastFileError = e.Message;
                lock (_lock) _stats.FilesFailed++;
                Raise(TransferEvent.FILEERROR, file);
            }
            lock (_lock) return !_cancelled;
        }

        /// <summary>
        /// Holds the copy to the target rate, and pauses it while the rate is 0. A rate change
        /// raises MODIFIED here, on the worker thread. Returns false once the session is cancelled.
        /// </summary>
        private bool Throttle(int bytes)
        {
            _bytesAtRate += bytes;
            while (true)
            {
                bool modified;
                int wait;
                lock (_lock)
                {
                    if (_cancelled) return false;
                    modified = _rateChanged;
                    _rateChanged = false;
                    if (modified)
                    {
                        _bytesAtRate = 0;
                        _rateSince = _elapsed.Elapsed;
                    }
                    wait = WaitMilliseconds();
                    if (!modified && wait != 0)
                        Monitor.Wait(_lock, wait);
                }
                if (modified)
                    Raise(TransferEvent.MODIFIED, null);
                else if (wait == 0)
                    return true;
            }
        }

        // With autoDetectCapacity the rate holds a percentage, so there is no cap but the pause.
        private int WaitMilliseconds()
        {
            if (_stats.TargetRateKbps == 0) return Timeout.Infinite;
            if (_order.Params.autoDetectCapacity) return 0;
            var due = _bytesAtRate * 8.0 / _stats.TargetRateKbps;
            var wait = due - (_elapsed.Elapsed - _rateSince).TotalMilliseconds;
            return wait > 0 ? (int)Math.Ceiling(wait) : 0;
        }

        private void AddWritten(long written, long transferred)
        {
            lock (_lock)
            {
                _stats.TotalWrittenBytes += (ulong)written;
                _stats.TotalTransferredBytes += (ulong)transferred;
            }
        }

        private void SetState(SessionState state)
        {
            lock (_lock) _stats.State = state;
        }

        private void Fail(int errorCode, string description)
        {
            lock (_lock)
            {
                _stats.State = SessionState.Failed;
                _stats.ErrorCode = errorCode;
                _stats.ErrorDescription = description;
            }
            Raise(TransferEvent.SESSIONERROR, null);
        }

        private void Raise(TransferEvent @event, FileStats fileStats)
        {
            lock (_lock) _stats.ElapsedUSec = (ulong)(_elapsed.Elapsed.Ticks / 10);
            _manager.Raise(this, @event, fileStats);
        }

        private bool Exists(bool remote, string path)
        {
            return remote ? _sftp.Exists(path) : File.Exists(path);
        }

        private long Length(bool remote, string path)
        {
            return remote ? _sftp.GetAttributes(path).Size : new FileInfo(path).Length;
        }

        private Stream Open(bool remote, string path, FileMode mode, FileAccess access)
        {
            return remote ? _sftp.Open(path, mode, access) : new FileStream(path, mode, access);
        }
    }
}
