using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Norbenor.CommandClient;
using Norbenor.Transfer;


namespace Galtetec.NorbenorLibrary
{
    /// <summary>
    /// Represents a connection interface to an Norbenor server.
    /// </summary>
    public sealed class NorbenorConnection : NorbenorEventContainer, INorbenorConnection, IDisposable
    {
        #region Member Variables

        /// <summary>
        /// Jobs keyed by session id. An entry is added when a transfer is started or first looked
        /// up, and removed on a SESSIONSTOP or SESSIONERROR event for that session.
        /// </summary>
        private readonly Dictionary<string, Job> _jobCache;

        /// <summary>
        /// Shared by every Job this connection creates, so averages and maxima cover all of its
        /// transfers.
        /// </summary>
        private readonly ITransferRateTracker _rateTracker;

        /// <summary>
        /// Acquired from the shared manager only on first use, so building this object opens
        /// nothing. Dispose hands it back only if it was created.
        /// </summary>
        private readonly Lazy<FaspConnection> _faspConnection;

        /// <summary>
        /// Guards against registering this object more than once as a transfer listener on the
        /// shared connection.
        /// </summary>
        private bool _isListening;

        #endregion Member Variables

        #region Constructor and Destructor

        /// <summary>
        /// Constructor
        /// </summary>
        public NorbenorConnection()
            : this(new TransferRateTracker())
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public NorbenorConnection(ITransferRateTracker rateTracker)
        {
            // Not checked for null; it is passed as given to every Job.
            _rateTracker = rateTracker;
            _jobCache = new Dictionary<string, Job>();

            // The factory runs on the first read of Value. From then on every call to Value
            // returns the same connection.
            _faspConnection = new Lazy<FaspConnection>(() => FaspConnectionManager.Instance.AcquireConnection());

            // Defaults come from a fresh XferParams so that an unconfigured connection matches the
            // SDK's own transfer defaults.
            var defaultParams = new XferParams();
            UdpPort = defaultParams.udpPort;
            TcpPort = defaultParams.tcpPort;
            Encryption = defaultParams.encryption;
            ContentProtectionPassphrase = defaultParams.contentProtectionPassphrase;
            AutoDetectCapacity = defaultParams.autoDetectCapacity;
            TargetKpbs = defaultParams.targetRateKbps;
            // 100 means the full detected capacity is used when AutoDetectCapacity is set.
            TargetBandwithPercent = 100;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rateTracker"></param>
        /// <param name="remoteHost">The host domain name</param>
        /// <param name="username">A username for security</param>
        /// <param name="password">A password for security</param>
        public NorbenorConnection(ITransferRateTracker rateTracker, string remoteHost, string username, string password)
            : this(rateTracker)
        {
            RemoteHost = remoteHost;
            Username = username;
            Password = password;
        }

        /// <summary>
        /// Runs only if Dispose was not called, since Dispose suppresses finalization. It disposes
        /// the connection directly instead of releasing it to the manager.
        /// </summary>
        ~NorbenorConnection()
        {
            // IsValueCreated is checked first so that finalization never causes a connection to be
            // acquired.
            if (_faspConnection != null && _faspConnection.IsValueCreated && !_faspConnection.Value.IsDisposed)
            {
                _faspConnection.Value.Dispose();
            }
        }

        #endregion Constructor and Destructor

        #region Properties

        /// <summary>
        /// Remote hostname
        /// </summary>
        public string RemoteHost { get; set; }

        /// <summary>
        /// A username for security
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// A password for security
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// The TCP port over which to run the Norbenor command-line interface
        /// </summary>
        public int TcpPort { get; set; }

        /// <summary>
        /// The UDP port over which to run the Norbenor command-line interface
        /// </summary>
        public int UdpPort { get; set; }

        /// <summary>
        /// Whether or not to encrypt
        /// </summary>
        public bool Encryption { get; set; }

        /// <summary>
        /// Passphrase to decrypt files
        /// </summary>
        public string ContentProtectionPassphrase { get; set; }

        /// <summary>
        /// Target kilobits per second for transfer to Norbenor server.
        /// Setting this higher does not guarantee transfer rate to the server
        /// if the client's available bandwidth is lower.
        /// Setting this value higher than available bandwidth can help, though,
        /// since the Norbenor server will do its best to achieve the desired rate.
        /// </summary>
        public int TargetKpbs { get; set; }

        /// <summary>
        /// Used with AutoDetectCapacity to determine the target bandwidth.
        /// If this is set to 100, <see cref="AutoDetectCapacity"/> is enabled,
        /// and the network can handle 10Mbps, then transfer will be 10Mbps.
        /// If this is set to 10, then transfer will be 1Mbps.
        /// </summary>
        public int TargetBandwithPercent { get; set; }

        /// <summary>
        /// Set the the minimum average transfer rate in kilobits per second.
        /// Less than the minimum, and Norbenor aborts the transfer as
        /// having timed out.
        /// </summary>
        public int MinimumRateKbps { get; set; }

        /// <summary>
        /// Whether or not to automatically detect and set bandwidth on transfers TO Norbenor.
        /// The rate at which files are written to the full path will have a 
        /// maximum bandwidth of <see cref="TargetKpbs"/>
        /// unless this is <c>true</c>, in which case Norbenor takes the lower of 
        /// 1. how much time the server will spend while writing the files, and 
        /// 2. <see cref="TargetKpbs"/>
        /// </summary>
        public bool AutoDetectCapacity { get; set; }


        #endregion

        #region Methods

        /// <summary>
        /// Sets the FASP SCP path before the first <see cref="NorbenorConnection"/> is instantiated.
        /// </summary>
        public static void SetFaspScpPath(string faspScpPath)
        {
            // Passed straight to the manager. Per the summary, it must be called before any
            // instance touches the connection.
            FaspConnectionManager.SetFaspScpPath(faspScpPath);
        }

        /// <summary>
        /// Get a list of all jobs for the currently connected user.
        /// </summary>
        public IEnumerable<IJob> GetAllJobs()
        {
            // Reading Value here acquires the shared connection if nothing has done so yet.
            var idList = _faspConnection.Value.GetSessionIdList();

            // Each id is looked up with GetJobById, so jobs not yet seen are built, given a
            // listener and cached as a side effect of enumerating.
            return from string id in idList select GetJobById(id);
        }

        /// <summary>
        /// Gets all of the metadata about a specific job.
        /// Use this to check on the progress of the job, or to reconnect to a stopped job.
        /// </summary>
        public IJob GetJobById(string id)
        {
            // A cached job is returned as is, so repeated lookups share one Job and its listener
            // registration.
            if (_jobCache.ContainsKey(id))
            {
                return _jobCache[id];
            }

            // Builds a Job for a session this instance did not start. Its direction is read from
            // whether the stats mark it as remote.
            var sessionStats = _faspConnection.Value.GetSessionStats(id);
            var job = new Job(
                _rateTracker,
                sessionStats.Remote ? JobDirection.Receive : JobDirection.Send,
                new Lazy<string>(() => id),
                sessionStats,
                _faspConnection.Value);

            // Must be registered before caching, so that Dispose can later remove this same
            // listener from the cached entry.
            _faspConnection.Value.AddJobListener(id, job);

            CacheJob(id, job);

            return job;
        }


        // Start send

        /// <summary>
        /// Begin sending a single local file to a remote host.
        /// Each file is subject to Norbenor <see cref="XferParams">transfer parameters</see>.
        /// </summary>
        /// <param name="sourcePath">The fully qualified source path (on host) of the file</param>
        /// <param name="destinationPath">The remote destination directory</param>
        /// <returns>Status about the transfer</returns>
        public IJob StartSend(string sourcePath, string destinationPath)
        {
            // Checked here because wrapping the path in an array would hide a null or empty path
            // from the array check further down.
            Utility.ThrowIfNullOrEmpty(sourcePath, "sourcePath");

            return StartSend(new[] { sourcePath }, destinationPath);
        }

        /// <summary>
        /// Begin sending a single local file to a remote host.
        /// Each file is subject to Norbenor <see cref="XferParams">transfer parameters</see>.
        /// </summary>
        /// <param name="sourcePath">The fully qualified source path (on host) of the file</param>
        /// <param name="destinationPath">The remote destination directory</param>
        /// <param name="resume">Whether or not to attempt resume an aborted transfer</param>
        /// <param name="overwrite">Whether or not to overwrite sameley named files at the remote directory</param>
        /// <param name="cookie">Any random metadata to associate with this job</param>
        /// <returns>Status about the transfer</returns>
        public IJob StartSend(string sourcePath, string destinationPath, bool resume, bool overwrite, string cookie)
        {
            Utility.ThrowIfNullOrEmpty(sourcePath, "sourcePath");

            return StartSend(new[] { sourcePath }, destinationPath, resume, overwrite, cookie);
        }

        /// <summary>
        /// Begin sending local files to a remote host.  
        /// Each file is subject to Norbenor <see cref="XferParams">transfer parameters</see>.
        /// </summary>
        /// <param name="sourcePaths">The fully qualified source path(s) (on host) of the files to send</param>
        /// <param name="destinationPath">The remote destination directory</param>
        /// <returns>Status about the job</returns>
        /// 
        public IJob StartSend(string[] sourcePaths, string destinationPath)
        {
            return StartTransfer(JobDirection.Send, sourcePaths, destinationPath);
        }

        /// <summary>
        /// Begin sending local files to a remote host.  
        /// Each file is subject to Norbenor <see cref="XferParams">transfer parameters</see>.
        /// </summary>
        /// <param name="sourcePaths">The fully qualified source path(s) (on host) of the files to send</param>
        /// <param name="destinationPath">The remote destination directory</param>
        /// <param name="resume">Whether or not to attempt resume an aborted transfer</param>
        /// <param name="overwrite">Whether or not to overwrite sameley named files at the remote directory</param>
        /// <param name="cookie">Any random metadata to associate with this job</param>
        /// <returns>Status about the job</returns>
        /// 
        public IJob StartSend(string[] sourcePaths, string destinationPath, bool resume, bool overwrite, string cookie)
        {
            return StartTransfer(JobDirection.Send, sourcePaths, destinationPath, resume, overwrite, cookie);
        }


        /// <summary>
        /// Begin receiving a single remote file to the local host.
        /// Each file is subject to Norbenor <see cref="XferParams">transfer parameters</see>.
        /// </summary>
        /// <param name="sourcePath">The remote file to receive</param>
        /// <param name="destinationPath">The local destination folder</param>
        /// <returns>Status about the duplication</returns>
        /// 
        public IJob StartReceive(string sourcePath, string destinationPath)
        {
            Utility.ThrowIfNullOrEmpty(sourcePath, "sourcePath");

            return StartReceive(new[] { sourcePath }, destinationPath);
        }

        /// <summary>
        /// Begin receiving a single remote file to the local host.
        /// Each file is subject to Norbenor <see cref="XferParams">transfer parameters</see>.
        /// </summary>
        /// <param name="sourcePath">The remote file to receive</param>
        /// <param name="destinationPath">The local destination folder</param>
        /// <param name="resume">Whether or not to attempt resume an aborted transfer</param>
        /// <param name="overwrite">Whether or not to overwrite sameley named files at the local directory</param>
        /// <param name="cookie">Any random metadata to associate with this job</param>
        /// <returns>Status about the duplication</returns>
        /// 
        public IJob StartReceive(string sourcePath, string destinationPath, bool resume, bool overwrite, string cookie)
        {
            Utility.ThrowIfNullOrEmpty(sourcePath, "sourcePath");

            return StartReceive(new[] { sourcePath }, destinationPath, resume, overwrite, cookie);
        }

        /// <summary>
        /// Begin receiving remote file(s) to the local host.
        /// Each file is subject to Norbenor <see cref="XferParams">transfer parameters</see>.
        /// </summary>
        /// <param name="sourcePaths">The remote file(s) to receive</param>
        /// <param name="destinationPath">The local destination folder</param>
        /// <returns>Status about the job</returns>
        public IJob StartReceive(string[] sourcePaths, string destinationPath)
        {
            return StartTransfer(JobDirection.Receive, sourcePaths, destinationPath);
        }

        /// <summary>
        /// Begin receiving remote file(s) to the local host.
        /// Each file is subject to Norbenor <see cref="XferParams">transfer parameters</see>.
        /// </summary>
        /// <param name="sourcePaths">The remote file(s) to receive</param>
        /// <param name="destinationPath">The local destination folder</param>
        /// <param name="resume">Whether or not to attempt resume an aborted transfer</param>
        /// <param name="overwrite">Whether or not to overwrite sameley named files at the local directory</param>
        /// <param name="cookie">Any random metadata to associate with this job</param>
        /// <returns>Status about the job</returns>
        public IJob StartReceive(string[] sourcePaths, string destinationPath, bool resume, bool overwrite, string cookie)
        {
            return StartTransfer(JobDirection.Receive, sourcePaths, destinationPath, resume, overwrite, cookie);
        }

        #endregion Methods

        #region Private Methods


        /// <summary>
        /// Start a transfer job in one direction (ingest or egest).
        /// </summary>
        /// <param name="direction">Direction of the job (receive or send)</param>
        /// <param name="sourcePaths">Paths of the files to transfer</param>
        /// <param name="destinationPath">Directory into which the files will be transfered, with the same file name</param>
        /// <returns>An <see cref="IJob"/> representing the transfer.</returns>
        private IJob StartTransfer(
            JobDirection direction,
            string[] sourcePaths,
            string destinationPath)
        {
            // Defaults for the short overloads are resume on, overwrite off and no cookie.
            return StartTransfer(direction, sourcePaths, destinationPath, true, false, null);
        }

        /// <summary>
        /// Start a transfer job in one direction (ingest or egest).
        /// </summary>
        /// <param name="direction">Direction of the job (receive or send)</param>
        /// <param name="sourcePaths">Paths of the files to transfer</param>
        /// <param name="destinationPath">Directory into which the files will be transfered, with the same file name</param>
        /// <param name="resume">Whether or not to resume a partially transfered file</param>
        /// <param name="overwrite">Whether or not to overwrite a file with the same name in the <paramref name="destinationPath"/></param>
        /// <param name="cookie">Any random metadata associated with this transfer</param>
        /// <returns>An <see cref="IJob"/> representing the transfer.</returns>
        private IJob StartTransfer(
            JobDirection direction,
            string[] sourcePaths,
            string destinationPath,
            bool resume,
            bool overwrite,
            string cookie)
        {
            // Only checked in debug builds. In release, an unknown direction reaches the default
            // case and throws.
            Debug.Assert(direction != 0, "direction != 0", "Invalid direction: {0}", direction);
            // Rejects a null or empty array. Null or empty entries inside it are not checked.
            Utility.ThrowIfNullOrEmpty(sourcePaths, "sourcePaths");
            Utility.ThrowIfNullOrEmpty(destinationPath, "destinationPath");

            FileLocation source;
            FileLocation destination;

            switch (direction)
            {
                case JobDirection.Send:
                    source = new LocalFileLocation();
                    destination = new RemoteFileLocation(RemoteHost, Username, Password);
                    break;

                case JobDirection.Receive:
                    source = new RemoteFileLocation(RemoteHost, Username, Password);
                    destination = new LocalFileLocation();
                    break;

                default:
                    throw new InvalidOperationException();
            }

            // Each source path is added separately, while the destination gets a single directory
            // path.
            sourcePaths.ToList().ForEach(source.addPath);
            destination.addPath(destinationPath);

            var xferParams = new XferParams
            {
                autoDetectCapacity = AutoDetectCapacity,
                targetRateKbps = TargetKpbs,
                preCalculateJobSize = true,
                encryption = Encryption,
                resumeCheck = resume ? Resume.SparseFileCheck : Resume.None,
                cookie = cookie,
                overwritePolicy = overwrite ? OverwritePolicy.Always : OverwritePolicy.Diff,
                tcpPort = TcpPort,
                udpPort = UdpPort,
            };

            // The passphrase is sent only when encryption is on, so a passphrase set while
            // Encryption is false is ignored.
            if (Encryption) xferParams.contentProtectionPassphrase = ContentProtectionPassphrase;
            // With auto-detect on, the target rate field carries the percentage instead of kbps,
            // replacing TargetKpbs. For example, 50 means half the detected capacity.
            if (AutoDetectCapacity) xferParams.targetRateKbps = TargetBandwithPercent;
            // A value of zero or less leaves the SDK default in place.
            if (MinimumRateKbps > 0) xferParams.minimumRateKbps = MinimumRateKbps;

            var jobOrder = new JobOrder(source, destination, xferParams);

            // The Job is built before the id exists. The lazy captures the variable, so the id is
            // read only after the assignment below.
            string jobId = null;
            var idLazy = new Lazy<string>(() => jobId);
            var job = new Job(_rateTracker, direction, idLazy, _faspConnection.Value);

            // The listener is registered before the transfer starts, so no early session events
            // are missed.
            StartListener();

            // StartTransfer returns an id even before the transfer is started.            
            jobId = _faspConnection.Value.StartTransfer(jobOrder, job);

            // Dictionary.Add throws if the id is already cached.
            CacheJob(jobId, job);

            return job;
        }

        /// <summary>
        /// List the files at a specific location on the server.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public IEnumerable<IRemoteFileInfo> ListFiles(string path)
        {
            // Each call opens its own command session and always disconnects it in finally. It
            // does not use the shared FASP connection.
            Norbenor.CommandClient.CommandClient client = null;
            try
            {
                client = new Norbenor.CommandClient.CommandClient();
                client.connect(RemoteHost, Username, Password, TcpPort);
                var reply = client.execLs(path);

                // ToList runs the whole enumeration before the finally block disconnects the
                // client.
                return reply.getFileList().Select(f => new RemoteFileInfo(f)).ToList();
            }
            catch (Exception ex)
            {
                // Every failure, including connect errors, comes back wrapped as an
                // NorbenorException.
                throw NorbenorException.CreateNorbenorException(ex);
            }
            finally
            {
                if (client != null) client.disconnect();
            }
        }

        /// <summary>
        /// Get the MD5 checksum of a file at a specific location on the default session host.
        /// </summary>
        /// <param name="fullPath">The full path of the file				</param>
        /// <returns>An md5 checksum in hex</returns>
        public string GetMd5CheckSum(string fullPath)
        {
            Norbenor.CommandClient.CommandClient client = null;
            try
            {
                client = new Norbenor.CommandClient.CommandClient();
                client.connect(RemoteHost, Username, Password, TcpPort);
                return client.execMd5sum(fullPath);
            }
            catch (Exception ex)
            {
                throw NorbenorException.CreateNorbenorException(ex);
            }
            finally
            {
                if (client != null) client.disconnect();
            }
        }

        /// <summary>
        /// Delete a file or directory from the remote host.
        /// </summary>
        /// <param name="fullPath">The location of the remote file or directory</param>
        public void Delete(string fullPath)
        {
            Norbenor.CommandClient.CommandClient client = null;
            try
            {
                client = new Norbenor.CommandClient.CommandClient();
                // A TcpPort of 0 falls back to 22 here only. ListFiles and GetMd5CheckSum pass 0
                // through unchanged.
                client.connect(RemoteHost, Username, Password, TcpPort == 0 ? 22 : TcpPort);
                // Exceptions from this method are not wrapped, unlike ListFiles and
                // GetMd5CheckSum.
                client.execRm(fullPath);
            }
            finally
            {
                if (client != null) client.disconnect();
            }
        }

        private void StartListener()
        {
            if (_isListening) return;

            _faspConnection.Value.AddListener(this);
            _isListening = true;
        }

        private void CacheJob(string id, Job job)
        {
            _jobCache.Add(id, job);
        }


        #endregion

        #region Event Overrides


        /// <summary>
        /// Drops finished or failed sessions from the cache, so a later GetJobById builds a fresh
        /// Job from session stats.
        /// </summary>
        protected override void OnEvent(TransferEvent @event, SessionStats sessionStats, FileStats fileStats)
        {
            if (sessionStats != null
                && (@event == TransferEvent.SESSIONSTOP || @event == TransferEvent.SESSIONERROR))
                _jobCache.Remove(sessionStats.Id);
        }

        protected override void OnEventError(TransferEvent @event, Exception ex)
        {
        }



        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            try
            {
                // Remove all event listeners
                var exceptions = new List<Exception>();

                RemoveTransferListener(exceptions);
                RemoveJobListeners(exceptions);

                // Suppressed before any aggregate throw, so the finalizer never runs even when
                // cleanup reported errors.
                GC.SuppressFinalize(this);

                // Listener-removal failures are collected so that one failure does not skip the
                // rest. They are rethrown together once all removal has been attempted.
                if (exceptions.Count > 0)
                    throw new AggregateException(exceptions);
            }
            finally
            {
                // Release reference to transfer listener
                // Should always release the reference if the value was created,
                // even if something bad happened.
                if (_faspConnection.IsValueCreated)
                    FaspConnectionManager.Instance.ReleaseConnection(_faspConnection.Value);
            }
        }

        /// <summary>
        /// FaspManagerException is ignored. Any other exception is collected into the list for the
        /// caller.
        /// </summary>
        private void RemoveTransferListener(List<Exception> exceptions)
        {
            try
            {
                if (_faspConnection.IsValueCreated && _isListening)
                {
                    _faspConnection.Value.RemoveListener(this);
                }
            }
            catch (FaspManagerException ex)
            {
                // Exceptions might happen when shutting down during a tranfer.  
                // We can just disregard these.
                Debug.WriteLine("Disposing NorbenorConnection Error: {0}", ex);
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }
        }

        private void RemoveJobListeners(List<Exception> exceptions)
        {
            // Jobs still running are stopped after their listener is removed. Finished or failed
            // jobs are left as they are.
            foreach (var kvp in _jobCache.Select(t => new { Id = t.Key, t.Value }))
            {
                try
                {
                    // Reading Value here can acquire a connection only if the cache is non-empty,
                    // and any cached entry implies one was already created.
                    _faspConnection.Value.RemoveJobListener(kvp.Id, kvp.Value);

                    if (kvp.Value.State != JobState.Finished
                        && kvp.Value.State != JobState.Failed)
                        kvp.Value.Stop();
                }
                catch (FaspManagerException ex)
                {
                    // Exceptions might happen when shutting down during a tranfer.  
                    // We can just disregard these.
                    Debug.WriteLine("Disposing NorbenorConnection Error: {0}", ex);
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            }
        }
        #endregion
    }
}
