/*
 * Read-only view of one remote listing entry: its timestamps, name, size, directory flag and
 * access permissions.
 */
using System;

namespace Galtetec.NorbenorLibrary
{
    public interface IRemoteFileInfo
    {
        DateTime AccessTime { get; }

        DateTime CreateTime { get; }

        DateTime ModifiedTime { get; }

        string Name { get; }

        long Size { get; }

        bool IsDirectory { get; }

        RemoteFilePermissions Permissions { get;  }
    }
}
