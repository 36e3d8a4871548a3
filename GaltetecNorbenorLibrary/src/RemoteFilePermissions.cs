/*
 * Bit flags for remote access rights; Read and Write combine to 3.
 */
using System;

namespace Galtetec.NorbenorLibrary
{
    [Flags]
    public enum RemoteFilePermissions
    {
        None = 0,
        Read = 1 << 0,
        Write = 1 << 1,
    }
}
