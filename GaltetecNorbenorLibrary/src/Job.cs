/*
 * Represents one transfer job: it caches the latest SessionStats delivered through the inherited
 * listener callbacks and exposes them as properties. It changes the job's rate through the
 * FaspConnection it was given. Reads go through ReadStats and changes through WriteStats, both
 * inside the inherited lock, and OnEvent swaps in fresh stats under that lock before the base
 * class raises the matching event. Suspend sets the rate to zero and remembers the previous rates,
 * while Resume restores them or picks a fallback. WaitAsync turns the stop, error and
 * connection-closed notifications into a task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norbenor.Transfer;

namespace Galtetec.NorbenorLibrary
{
    public class Job : NorbenorEventContainer, IJob
    {
        /// <summary>
        /// Fallback rates in kbps that Resume uses when nothing usable was saved.
        /// </summary>
        private const long DEFAULT_MIN_RATE = 0; // kbps
        private const long DEFAULT_TARGET_RATE = 10000; // kbps
        private readonly ITransferRateTracker _rateTracker;
        private readonly Lazy<string> _id;
        /// <summary>
        /// Null until the first event arrives unless given to the constructor; until then reads
        /// return defaults and writes throw.
        /// </summary>
        private SessionStats _sessionStats;
        private readonly FaspConnection _faspConnection;
        /// <summary>
        /// While true, State reports Suspended and the two resume fields hold the rates that were
        /// in force before Suspend.
        /// </summary>
        private bool _isSuspended;
        private ulong? _resumeMinRate;
        private ulong? _resumeTargetRate;
        private string _lastError;

        internal Job(ITransferRateTracker rateTracker, JobDirection direction, Lazy<string> id,
                     FaspConnection faspConnection)
        {
            if (faspConnection == null)
                throw new ArgumentNullException("faspConnection");
            if (rateTracker == null)
                throw new ArgumentNullException("rateTracker");

            _rateTracker = rateTracker;
            _id = id;
            Direction = direction;
            _faspConnection = faspConnection;
            // Both handlers are attached here so the rate tracker and the last error are updated
            // for every event, whether or not WaitAsync is ever called.
            RateModification += OnRateModification;
            SessionError += SetLastError;
        }
        
        internal Job(ITransferRateTracker rateTracker, JobDirection direction, Lazy<string> id, SessionStats sessionStats,
                     FaspConnection faspConnection)
            : this(rateTracker, direction, id, faspConnection)
        {
            _sessionStats = sessionStats;
        }

        public string Id
        {
            get { return _id.Value; }
        }

        public JobDirection Direction { get; private set; }

        public string SourcePaths
        {
            get { return ReadStats(s => s.SourcePaths); }
        }

        public string DestinationPaths
        {
            get { return ReadStats(s => s.DestPath); }
        }

        public ulong TargetRate
        {
            get { return ReadStats(s => s.TargetRateKbps); }
            // Keeps the current minimum rate and policy and changes only the target.
            set { WriteStats(s => SetRate(value, s.MinRateKbps, s.Policy)); }
        }

        public ulong BandwidthCap
        {
            get { return ReadStats(s => s.BandwidthCapKbps); }
        }

        public ulong MinRate
        {
            get { return ReadStats(s => s.MinRateKbps); }
        }

        public int FilesComplete
        {
            get { return (int)ReadStats(s => s.FilesComplete); }
        }

        public int TotalFiles
        {
            get { return (int)ReadStats(s => s.PreCalcTotalFiles); }
        }

        public int FilesFailed
        {
            get { return (int)ReadStats(s => s.FilesFailed); }
        }

        public string Cookie
        {
            get { return ReadStats(s => s.Cookie); }
        }

        public JobPriority Priority
        {
            get { return ReadStats(s => s.Policy.ToPriority()); }
            set
            {
                WriteStats(s => SetRate(s.TargetRateKbps, s.MinRateKbps, value.ToPolicy()));
            }
        }

        public JobState State
        {
            get
            {
                return ReadStats(s =>
                    {
                        if (_isSuspended)
                            // override the state here to show "suspended" instead of e.g. "started" when there is 0 rate
                            return JobState.Suspended;
                        return _sessionStats.State.ToJobState();
                    });
            }
        }

        public double TotalProgress
        {
            // Progress is computed from bytes written against the pre-calculated total.
            get { return ReadStats(s => Utility.CalculateProgress(s.PreCalcTotalBytes, s.TotalWrittenBytes)); }
        }

        public ulong ElapsedSec
        {
            // Converts microseconds to whole seconds by integer division, e.g. 2,500,000 gives 2.
            get { return ReadStats(s => s.ElapsedUSec / 1000000); }
        }

        public ulong TotalTransferredBytes
        {
            get { return ReadStats(s => s.TotalTransferredBytes); }
        }

        public ulong TargetRateKbps
        {
            get { return ReadStats(s => s.TargetRateKbps); }
        }

        public void Suspend()
        {
            WriteStats(s =>
                {
                    // A second Suspend would overwrite the saved rates with the current zeros, so
                    // it is rejected.
                    if (_isSuspended)
                        throw new InvalidOperationException();
                    _resumeMinRate = _sessionStats.MinRateKbps;
                    _resumeTargetRate = _sessionStats.TargetRateKbps;
                    _isSuspended = true;
                    // Keeps the policy and drops both rates to zero.
                    SetRate(0, 0, _sessionStats.Policy);
                });
        }

        public void Resume()
        {
            WriteStats(s =>
                {
                    if (!_isSuspended)
                        throw new InvalidOperationException();
                    ulong resumeMinRate = _resumeMinRate ?? DEFAULT_MIN_RATE;

                    // A nonzero tracker MaxRate always wins; otherwise the saved target is used
                    // unless it is missing or zero. E.g. MaxRate 0 with a saved 5000 gives 5000,
                    // MaxRate 0 with a saved 0 gives 10000, and MaxRate 8000 gives 8000.
                    ulong resumeTargetRate = _rateTracker.MaxRate == 0
                                                 ? (_resumeTargetRate.HasValue && _resumeTargetRate.Value != 0
                                                        ? _resumeTargetRate.Value
                                                        : DEFAULT_TARGET_RATE)
                                                 : (ulong) _rateTracker.MaxRate;
                    SetRate(resumeTargetRate, resumeMinRate, _sessionStats.Policy);

                    // Cleared only after SetRate returns, so if it throws the job stays suspended
                    // with its saved rates.
                    _resumeMinRate = null;
                    _resumeTargetRate = null;
                    _isSuspended = false;
                });
        }

        /// <summary>
        /// Cancels the transfer, then clears any suspension under the stats lock, so Resume
        /// afterwards throws.
        /// </summary>
        public void Stop()
        {
            // The cancel goes out before the lock is taken, and the suspension state is cleared
            // without restoring any rate.
            _faspConnection.CancelTransfer(Id);
            Lock(readLock => readLock.UpgradeForWrite(() =>
                {
                    _isSuspended = false;
                    _resumeMinRate = null;
                    _resumeTargetRate = null;
                }));
        }

        public Task<IJob> WaitAsync()
        {
            return WaitAsync(CancellationToken.None);
        }

        public Task<IJob> WaitAsync(CancellationToken token)
        {
            // Each call attaches new handlers that are not detached here; the Try methods let only
            // the first outcome complete the task.
            var taskSource = new TaskCompletionSource<IJob>();
            _faspConnection.Disposing += (o, e) => taskSource.TrySetException(NorbenorException.CreateNorbenorException("Norbenor connection was closed during transfer", -1));
            SessionStop += (o, e) => taskSource.TrySetResult(this);
            SessionError += (o, e) =>
                {
                    // Error code 28 becomes a cancellation only when the token has been cancelled.
                    // Any other error, or 28 without a cancelled token, faults the task.
                    if (e.ErrorCode == 28 && token.IsCancellationRequested)
                        taskSource.TrySetCanceled();
                    else taskSource.TrySetException(NorbenorException.CreateNorbenorException(e.ErrorDescription, e.ErrorCode));
                };
            // Cancellation is noticed only when a later job event arrives, and only while the job
            // is neither finished nor failed; the transfer is then stopped.
            JobEvent += StoppableEvent.Create<JobEventArgs>((o, e) =>
                {
                    if (token.IsCancellationRequested
                        && (e.Args.JobState != JobState.Finished && e.Args.JobState != JobState.Failed))
                    {
                        Stop();
                        e.StopEvent();
                    }
                });
            // These checks run after subscribing, so a job that already finished, failed or lost
            // its connection completes at once, and an event arriving during the checks is not
            // missed.
            if (State == JobState.Finished)
                taskSource.TrySetResult(this);
            if (State == JobState.Failed)
                taskSource.TrySetException(NorbenorException.CreateNorbenorException(GetLastError(), -1));
            if (_faspConnection.IsDisposed)
                taskSource.TrySetException(NorbenorException.CreateNorbenorException("Norbenor connection was closed during transfer", -1));
            return taskSource.Task;
        }

        public string GetLastError()
        {
            return _lastError;
        }

        private void SetLastError(object sender, JobErrorEventArgs e)
        {
            _lastError = e.ErrorDescription;
        }

        private void SetRate(ulong targetRate, ulong minRate, Policy policy)
        {
            // The connection call comes first, so the cached stats change only if it returns; the
            // ulong rates are cast to int for the manager.
            _faspConnection.SetRate(Id, (int) targetRate, (int) minRate, policy);
            _sessionStats.TargetRateKbps = targetRate;
            _sessionStats.MinRateKbps = minRate;
            _sessionStats.Policy = policy;
        }

        private T ReadStats<T>(Func<SessionStats, T> accessor)
        {
            return Lock<T>(
                readLock =>
                    {
                        // Before any stats exist, each property returns its type's default, e.g. 0
                        // for TargetRate and null for Cookie.
                        if (_sessionStats == null) return default(T);
                        return accessor(_sessionStats);
                    });
        }
        
        private void WriteStats(Action<SessionStats> statWriter)
        {
            Lock(readLock => readLock.UpgradeForWrite(() =>
                {
                    // Because of this check, the setters, Suspend and Resume throw
                    // InvalidOperationException before the first event unless stats were supplied
                    // at construction.
                    if (_sessionStats == null)
                        throw new InvalidOperationException();
                    statWriter(_sessionStats);
                }));
        }

        private void OnRateModification(object sender, JobRateModificationEventArgs e)
        {
            // Zero targets, such as the one Suspend sets, are not passed to the tracker.
            if (e.TargetRate != 0)
                _rateTracker.NotifyRate((int) e.TargetRate);
        }

        protected override void OnEvent(TransferEvent @event, SessionStats sessionStats, FileStats fileStats)
        {
            // Runs before the base class raises the matching event, so handlers that read these
            // properties see the stats from this event.
            Lock(readLock => readLock.UpgradeForWrite(() => _sessionStats = sessionStats));
        }

        /// <summary>
        /// Exceptions from OnEvent or from any event handler end up here and are dropped, so a
        /// failing subscriber does not propagate into the transfer callback.
        /// </summary>
        protected override void OnEventError(TransferEvent @event, Exception ex)
        {
        }
    }
}
