using System;
using System.IO;

namespace Norbenor.Tests
{
    /// <summary>
    /// The local SSH server that stubs/start-sshd.sh starts.
    /// </summary>
    internal static class LocalServer
    {
        public const string Host = "127.0.0.1";
        public const int Port = 2222;
        public const string User = "norbenor";
        public const string Password = "norbenor-test";
        public const string KeyFile = "/var/tmp/norbenor-sshd/id_rsa";
        public const string Passphrase = "norbenor-key";

        /// <summary>
        /// A new directory that the test and the SSH user can both write.
        /// </summary>
        public static string CreateSharedDirectory()
        {
            var path = Path.Combine(Path.GetTempPath(), "norbenor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            File.SetUnixFileMode(path, (UnixFileMode)Convert.ToInt32("777", 8));
            return path;
        }
    }
}
