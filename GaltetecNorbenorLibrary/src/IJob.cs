using System.Threading;
using System.Threading.Tasks;
namespace Galtetec.NorbenorLibrary
{
    public interface IJob : INorbenorEventContainer
    {
        /// <summary>
        /// Norbenor ID of the transfer session.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Remote file(s) to transfer.
        /// </summary>
        string SourcePaths { get; }

        /// <summary>
        /// Destination path(s) of the transfer.
        /// </summary>
        string DestinationPaths { get; }

        /// <summary>
        /// [Kbps]: If set, Norbenor will target the speed as best it can.
        /// The minimum speed of the application will not be less
        /// than this value, but the network adaptation method determines
        /// how much higher than this it can transfer.
        /// Setting aside the policy (including specified policy), the speed will
        /// accelerate until this rate is reached.  From that point,
        /// if the policy is set to "fair,"" and the transfer is unrestricted in any sense,
        /// the speed will transfer at this rate.  Otherwise, speed will be 
        /// restricted by the Norbenor Solution, which will only change based upon 
        /// Network Congestion or user modifications.
        /// </summary>
        ulong TargetRate { get; set; }

        /// <summary>
        /// Min average transfer write rate in kilobits per second.
        /// If below, then norbenor aborts because of timeout.
        /// </summary>
        ulong MinRate { get; }

        /// <summary>
        /// Number of completed files.
        /// </summary>
        int FilesComplete { get; }

        /// <summary>
        /// Total number of files in the job.
        /// </summary>
        int TotalFiles { get; }

        /// <summary>
        /// Number of failed files.
        /// </summary>
        int FilesFailed { get; }

        /// <summary>
        /// Random data passed in when the job was created.
        /// </summary>
        /// <remarks>
        /// This is useful for attributing post-transfer management logic to
        /// specific events.
        /// </remarks>
        string Cookie { get; }

        /// <summary>
        /// The priority of this transfer in relation to others.
        /// </summary>
        JobPriority Priority { get; set; }

        /// <summary>
        /// Most immediate job state.
        /// </summary>
        JobState State { get; }

        /// <summary>
        /// The direction of data transfer for a transaction is determined
        /// by whether you have chosen to "send" or "receive".
        /// </summary>
        JobDirection Direction { get; }

        /// <summary>
        /// Totoal job progress percent (0-100%).
        /// </summary>
        double TotalProgress { get; }

        /// <summary>
        /// Total seconds elapsed.
        /// </summary>
        ulong ElapsedSec { get; }

        /// <summary>
        /// Total number of bytes written.
        /// </summary>
        ulong TotalTransferredBytes { get; }

        /// <summary>
        /// [Kilobits per second]. Total network throughput (set by user).
        /// </summary>
        ulong TargetRateKbps { get; }

        /// <summary>
        /// Temporarily pause the transfer.
        /// </summary>
        void Suspend();

        /// <summary>
        /// Continue a previously suspended transfer.
        /// </summary>
        void Resume();

        /// <summary>
        /// Stop a transfer completely.
        /// </summary>
        void Stop();

        /// <summary>
        /// Wait asynchronously for the job to complete.
        /// </summary>
        Task<IJob> WaitAsync();

        /// <summary>
        /// Wait asynchronously for the job to complete.
        /// </summary>
        Task<IJob> WaitAsync(CancellationToken token);
    }
}
