/*
 * Read-only view over a command-client File that converts its integer timestamps to DateTime and
 * its read and write flags to RemoteFilePermissions.
 */
using System;
using Norbenor.CommandClient;

namespace Galtetec.NorbenorLibrary
{
    public class RemoteFileInfo : IRemoteFileInfo
    {
        /// <summary>
        /// Timestamps are whole seconds added to this base, e.g. 86400 gives one day after it; the
        /// result has an unspecified DateTimeKind.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        private readonly File _file;

        public RemoteFileInfo(File file)
        {
            _file = file;
        }

        public DateTime AccessTime
        {
            get { return Epoch.AddSeconds(_file.getATimeInt()); }
        }

        public DateTime CreateTime
        {
            get { return Epoch.AddSeconds(_file.getCTimeInt()); }
        }

        public DateTime ModifiedTime
        {
            get { return Epoch.AddSeconds(_file.getMTimeInt()); }
        }

        public string Name
        {
            get { return _file.getName(); }
        }

        public long Size
        {
            get { return _file.getSize(); }
        }

        public bool IsDirectory
        {
            get { return _file.isDirectory(); }
        }

        public RemoteFilePermissions Permissions
        {
            get
            {
                // The flags combine, so a file that is both readable and writable gives Read |
                // Write, and one that is neither gives None.
                return (_file.isCanRead() ? RemoteFilePermissions.Read : RemoteFilePermissions.None)
                       | (_file.isCanWrite() ? RemoteFilePermissions.Write : RemoteFilePermissions.None);
            }
        }

        public override string ToString() // for debugging | logging 
        {
            // Doubled braces print literal braces around the JSON-like text.
            return
                string.Format("{{Name:\"{0}\",Size:{1},IsDirectory:{2},AccessTime:\"{3}\",CreateTime:\"{4}\",ModifiedTime:\"{5}\"}}",
                              Name, Size, IsDirectory, AccessTime, CreateTime, ModifiedTime);
        }
    }
}
