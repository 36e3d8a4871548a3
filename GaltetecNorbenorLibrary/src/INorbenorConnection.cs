using System.Collections.Generic;

namespace Galtetec.NorbenorLibrary
{
    /// <summary>
    /// Represents a connection interface to an Norbenor server.
    /// </summary>
    public interface INorbenorConnection : INorbenorEventContainer
    {
        #region Properties

        /// <summary>
        /// Hostname of the server
        /// </summary>
        string RemoteHost { get; set; }

        /// <summary>
        /// A username for security
        /// </summary>
        string Username { get; set; }

        /// <summary>
        /// A password for security
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// The TCP port over which to run the Norbenor command-line interface
        /// </summary>
        int TcpPort { get; set; }

        /// <summary>
        /// The UDP port over which to run the Norbenor command-line interface
        /// </summary>
        int UdpPort { get; set; }

        /// <summary>
        /// Whether or not to encrypt
        /// </summary>
        bool Encryption { get; set; }

        /// <summary>
        /// Passphrase to decrypt files
        /// </summary>
        string ContentProtectionPassphrase { get; set; }

        /// <summary>
        /// Target kilobits per second for transfer to Norbenor server.
        /// Setting this higher does not guarantee transfer rate to the server
        /// if the client's available bandwidth is lower.
        /// Setting this value higher than available bandwidth can help, though,
        /// since the Norbenor server will do its best to achieve the desired rate.
        /// </summary>
        int TargetKpbs { get; set; }

        /// <summary>
        /// Set the the minimum average transfer rate in kilobits per second.
        /// Less than the minimum, and Norbenor aborts the transfer as
        /// having timed out.
        /// </summary>
        int MinimumRateKbps { get; set; }

        /// <summary>
        /// Whether or not to automatically detect and set bandwidth on transfers TO Norbenor
        /// </summary>
        bool AutoDetectCapacity { get; set; }


        #endregion

        #region Methods

        /// <summary>
        /// Get a list of all jobs for the currently connected user.
        /// </summary>
        IEnumerable<IJob> GetAllJobs();

        /// <summary>
        /// Gets all of the metadata about a specific job.
        /// Use this to check on the progress of the job, or to reconnect to a stopped job.
        /// </summary>
        IJob GetJobById(string id);


        // Start send

        /// <summary>
        /// Begin sending a single local file to a remote host.
        /// Each file is subject to Norbenor <see cref="XferParams">transfer parameters</see>.
        /// </summary>
        /// <param name="sourcePath">The fully qualified source path (on host) of the file</param>
        /// <param name="destinationPath">The remote destination directory</param>
        /// <returns>Status about the transfer</returns>
        IJob StartSend(string sourcePath, string destinationPath);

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
        IJob StartSend(string sourcePath, string destinationPath, bool resume, bool overwrite, string cookie);

        /// <summary>
        /// Begin sending local files to a remote host.  
        /// Each file is subject to Norbenor <see cref="XferParams">transfer parameters</see>.
        /// </summary>
        /// <param name="sourcePaths">The full source path(s) of the file(s) to send</param>
        /// <param name="destinationPath">The remote destination directory</param>
        /// <returns>Status about the job</returns>
        /// 
        IJob StartSend(string[] sourcePaths, string destinationPath);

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
        IJob StartSend(string[] sourcePaths, string destinationPath, bool resume, bool overwrite, string cookie);


        /// <summary>
        /// Begin receiving a single remote file to the local host.
        /// Each file is subject to Norbenor <see cref="XferParams">transfer parameters</see>.
        /// </summary>
        /// <param name="sourcePath">The remote file to receive</param>
        /// <param name="destinationPath">The local destination folder</param>
        /// <returns>Status about the duplication</returns>
        /// 
        IJob StartReceive(string sourcePath, string destinationPath);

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
        IJob StartReceive(string sourcePath, string destinationPath, bool resume, bool overwrite, string cookie);

        /// <summary>
        /// Begin receiving remote file(s) to the local host.
        /// Each file is subject to Norbenor <see cref="XferParams">transfer parameters</see>.
        /// </summary>
        /// <param name="sourcePaths">The remote file(s) to receive</param>
        /// <param name="destinationPath">The local destination folder</param>
        /// <returns>Status about the job</returns>
        IJob StartReceive(string[] sourcePaths, string destinationPath);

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
        IJob StartReceive(string[] sourcePaths, string destinationPath, bool resume, bool overwrite, string cookie);

        /// <summary>
        /// List the files at a specific location on the server.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        IEnumerable<IRemoteFileInfo> ListFiles(string path);

        #endregion Methods

    }
}
