// Stand-in for the Norbenor.Transfer SDK, which can't be had: the types that
// Galtetec.NorbenorLibrary uses, with only the members that it calls.
using System;
using System.Collections.Generic;

namespace Norbenor.Transfer
{
    public enum SessionState { Submitted, Authenticating, Connecting, Failed, Finished, Started, Transferring }

    public enum FileState { Failed, Finished, Transferring }

    // The same order as the library's JobPriority.
    public enum Policy { High, Normal, Fixed, Low }

    public enum Resume { None, SparseFileCheck }

    public enum OverwritePolicy { Always, Diff }

    public enum TransferEvent { CONNECTING, SESSIONSTART, FILESTART, STATS, FILESTOP, FILEERROR, SESSIONSTOP, SESSIONERROR, MODIFIED }

    public interface FileTransferListener
    {
        void fileSessionEvent(TransferEvent @event, SessionStats sessionStats, FileStats fileStats);
    }

    /// <summary>
    /// A listener for the events of every session of the manager.
    /// </summary>
    public interface TransferListener : FileTransferListener
    {
    }

    public class FaspManagerException : Exception
    {
        public FaspManagerException(string message) : base(message)
        {
        }
    }

    public static class Environment
    {
        private static string _faspScpPath;

        // Kept only: the stand-in starts no transfer program.
        public static void setFaspScpPath(string faspScpPath)
        {
            _faspScpPath = faspScpPath;
        }
    }

    public class XferParams
    {
        public int tcpPort = 22;
        public int udpPort;
        public int targetRateKbps = 10000;
        public int minimumRateKbps;
        public bool autoDetectCapacity;
        public bool preCalculateJobSize;
        public bool encryption;
        public string contentProtectionPassphrase;
        public string cookie;
        public Resume resumeCheck;
        public OverwritePolicy overwritePolicy;
    }

    public abstract class FileLocation
    {
        internal readonly List<string> Paths = new List<string>();

        public void addPath(string path)
        {
            Paths.Add(path);
        }
    }

    public class LocalFileLocation : FileLocation
    {
    }

    public class RemoteFileLocation : FileLocation
    {
        public RemoteFileLocation(string host, string user, string password)
        {
            Host = host;
            User = user;
            Password = password;
        }

        internal string Host { get; private set; }
        internal string User { get; private set; }
        internal string Password { get; private set; }
    }

    public class JobOrder
    {
        public JobOrder(FileLocation source, FileLocation destination, XferParams xferParams)
        {
            Source = source;
            Destination = destination;
            Params = xferParams;
        }

        internal FileLocation Source { get; private set; }
        internal FileLocation Destination { get; private set; }
        internal XferParams Params { get; private set; }
    }

    public class SessionStats
    {
        public string Id { get; set; }
        public SessionState State { get; set; }
        public string SourcePaths { get; set; }
        public string DestPath { get; set; }
        public string Cookie { get; set; }
        public bool Remote { get; set; }
        public ulong TargetRateKbps { get; set; }
        public ulong MinRateKbps { get; set; }
        public ulong BandwidthCapKbps { get; set; }
        public Policy Policy { get; set; }
        public ulong PreCalcTotalFiles { get; set; }
        public ulong PreCalcTotalBytes { get; set; }
        public ulong FilesComplete { get; set; }
        public ulong FilesFailed { get; set; }
        public ulong TotalWrittenBytes { get; set; }
        public ulong TotalTransferredBytes { get; set; }
        public ulong ElapsedUSec { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorDescription { get; set; }

        internal SessionStats Copy()
        {
            return (SessionStats)MemberwiseClone();
        }
    }

    public class FileStats
    {
        public string name;
        public FileState state;
        public long sizeBytes;
        public long writtenBytes;
        public int errCode;
        public string errDescription;

        internal FileStats Copy()
        {
            return (FileStats)MemberwiseClone();
        }
    }
}
