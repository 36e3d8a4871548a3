/*
 * Integration tests of the command client against a live SSH server described by LocalServer. They
 * cover password and key logins and the file commands, whose results are checked against the
 * server's file system. They also cover error numbers and messages for failed or refused commands.
 * A final test swaps the client's input stream, through reflection, for one that hands out a byte
 * at a time or ends early.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Norbenor.CommandClient;
using Xunit;

namespace Norbenor.Tests.CommandClientTests
{
    public class CommandClientTests
    {
        /// <summary>
        /// Password login for the tests that don't exercise login itself; each caller disconnects
        /// in its own finally block.
        /// </summary>
        private static Norbenor.CommandClient.CommandClient Connect()
        {
            var client = new Norbenor.CommandClient.CommandClient();
            client.connect(LocalServer.Host, LocalServer.User, LocalServer.Password, LocalServer.Port);
            return client;
        }

        [Fact]
        public void PasswordLoginReturnsTheServerInfoAndAWrongPasswordIsRefused()
        {
            var client = new Norbenor.CommandClient.CommandClient();
            // connect returns the server info, which must match what execInfo gives later. The
            // server is expected to report a Linux platform and list "/" among its drives.
            var info = client.connect(LocalServer.Host, LocalServer.User, LocalServer.Password, LocalServer.Port);
            Assert.StartsWith("Linux", info.getPlatform());
            Assert.Contains("/", info.getDriveList());
            Assert.Equal(info.ToString(), client.execInfo().ToString());
            client.disconnect();

            // Each refused login uses a fresh client, so the first client's connection plays no
            // part.
            var refused = Assert.Throws<CommandClientException>(() => new Norbenor.CommandClient.CommandClient()
                .connect(LocalServer.Host, LocalServer.User, "wrong", LocalServer.Port));
            Assert.Equal("SSH Error: Authentication failed", refused.Message);

            // known_hosts holds the server's key for 127.0.0.1 only
            var unknownHost = Assert.Throws<CommandClientException>(() => new Norbenor.CommandClient.CommandClient()
                .connect("localhost", LocalServer.User, LocalServer.Password, LocalServer.Port));
            Assert.Equal("SSH Error: Unable to connect to the remote host", unknownHost.Message);
        }

        [Fact]
        public void KeyLoginWithPassphrase()
        {
            var client = new Norbenor.CommandClient.CommandClient();
            var info = client.connect(LocalServer.Host, LocalServer.User, LocalServer.Passphrase, LocalServer.KeyFile, LocalServer.Port);
            Assert.NotEmpty(info.getPlatform());
            // The key file's own path is listed through the server and must give exactly one
            // entry.
            Assert.Equal(1, client.execLs(LocalServer.KeyFile).getFileCount());
            client.disconnect();

            var refused = Assert.Throws<CommandClientException>(() => new Norbenor.CommandClient.CommandClient()
                .connect(LocalServer.Host, LocalServer.User, "wrong", LocalServer.KeyFile, LocalServer.Port));
            Assert.Equal("SSH Error: Authentication failed", refused.Message);
        }

        [Fact]
        public void FileCommandsActOnTheServer()
        {
            // Files are made locally through System.IO and then handled through the client, so
            // these checks need the server to see the same file system as the test process.
            var root = LocalServer.CreateSharedDirectory();
            var content = new byte[3000];
            // A fixed seed gives the same 3000 bytes on every run.
            new Random(1).NextBytes(content);
            System.IO.File.WriteAllBytes(Path.Combine(root, "source.bin"), content);
            var client = Connect();
            try
            {
                var dir = root + "/dir";
                client.execMkdir(dir);
                client.execCp(root + "/source.bin", dir + "/copy.bin");
                client.execMv(dir + "/copy.bin", dir + "/moved.bin");
                // The mode is set locally to r--r----- so that the listed mode and the read and
                // write flags have known values to check.
                System.IO.File.SetUnixFileMode(dir + "/moved.bin", UnixFileMode.UserRead | UnixFileMode.GroupRead);

                var file = Assert.Single(client.execLs(dir + "/moved.bin").getFileList());
                Assert.Equal("moved.bin", file.getName());
                Assert.Equal(3000, file.getSize());
                Assert.Equal("-r--r-----", file.getMode());
                Assert.Equal(LocalServer.User, file.getUid());
                Assert.True(file.isCanRead());
                Assert.False(file.isCanWrite());
                Assert.False(file.isDirectory());

                var listing = client.execLs(root).getFileList();
                // The listing holds just the two entries, in name order, with no "." or "..".
                Assert.Equal(new[] { "dir", "source.bin" }, listing.Select(f => f.getName()));
                Assert.True(listing[0].isDirectory());
                Assert.False(listing[1].isDirectory());

                var size = client.execDu(root);
                // source.bin and moved.bin hold 3000 bytes each, which gives 6000 bytes and 2
                // files. The only directories are root and dir, and the expected count of 2
                // includes both.
                Assert.Equal(6000, size.getSize());
                Assert.Equal(2, size.getFileCount());
                Assert.Equal(2, size.getDirCount());

                // The expected digest is the local bytes' MD5 in lowercase hex, the form the
                // client's reply is compared against.
                var digest = Convert.ToHexString(MD5.HashData(content)).ToLowerInvariant();
                Assert.Equal(digest, client.execMd5sum(dir + "/moved.bin"));

                Assert.Contains(client.execDf().getMounts(), m => m.mountPoint == "/" && m.total > 0);

                // Removing a non-empty directory must delete it with its contents, which is
                // checked from the local side.
                client.execRm(dir);
                Assert.False(Directory.Exists(dir));
            }
            finally
            {
                client.disconnect();
            }
        }

        [Fact]
        public void ErrorsAndRefusedCommands()
        {
            var client = Connect();
            try
            {
                var missing = Assert.Throws<CommandClientException>(() => client.execLs("/no/such/path"));
                // Error number 2 comes with the "No such file or directory" text, the usual
                // meaning of that number on Linux.
                Assert.Equal(2, missing.getCommandClientErroNo());
                Assert.Equal("No such file or directory", missing.getCommandClientErrorMessage());

                // Arguments containing a double quote or a newline are refused with an exception.
                // Only the quote case also checks the message.
                var quote = Assert.Throws<CommandClientException>(() => client.execMkdir("/tmp/a\" \"b"));
                Assert.Equal("Invalid character in command argument", quote.getCommandClientErrorMessage());
                Assert.Throws<CommandClientException>(() => client.execRm("/tmp/a\nb"));
            }
            finally
            {
                client.disconnect();
            }

            // A disconnected client and a client that was never connected both throw on any
            // command.
            var disconnected = Assert.Throws<CommandClientException>(() => client.execInfo());
            Assert.Equal("Cannot execute a command. Command Client not connected.", disconnected.getCommandClientErrorMessage());
            Assert.Throws<CommandClientException>(() => new Norbenor.CommandClient.CommandClient().execLs("/"));
        }

        [Fact]
        public async Task RepliesThatArriveInPiecesAreJoinedAndAStreamThatEndsEarlyIsAnError()
        {
            var client = Connect();
            // Reaches the client's private instream field by reflection. The real stream is kept
            // so the wrappers below can read from it.
            var instream = typeof(Norbenor.CommandClient.CommandClient).GetField("instream", BindingFlags.NonPublic | BindingFlags.Instance);
            var stream = (Stream)instream.GetValue(client);
            try
            {
                var info = client.execInfo().ToString();
                // int.MaxValue is in effect unlimited, so every reply arrives one byte per read
                // and must still be joined into the same info text.
                instream.SetValue(client, new TrickleStream(stream, int.MaxValue));
                Assert.Equal(info, client.execInfo().ToString());

                // After 10 bytes the wrapper reports end of stream in mid-reply. The read runs on
                // a task with a 30-second limit, so a client that waited forever fails the Same
                // assertion instead of hanging the test run.
                instream.SetValue(client, new TrickleStream(stream, 10));
                var reading = Task.Run(() => client.execInfo());
                Assert.Same(reading, await Task.WhenAny(reading, Task.Delay(TimeSpan.FromSeconds(30))));
                // The client is expected to wrap the EndOfStreamException in its internal
                // exception type.
                var ended = await Assert.ThrowsAsync<CommandClientInternalException>(() => reading);
                Assert.IsType<EndOfStreamException>(ended.InnerException);
            }
            finally
            {
                client.disconnect();
            }
        }

        /// <summary>
        /// Hands on one byte a read, as a slow network may, and ends after the given count.
        /// </summary>
        private sealed class TrickleStream : Stream
        {
            private readonly Stream _inner;
            /// <summary>
            /// Counts the reads still allowed. Each read returns at most one byte, and 0 once the
            /// count reaches zero.
            /// </summary>
            private int _left;

            public TrickleStream(Stream inner, int limit)
            {
                _inner = inner;
                _left = limit;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // A zero count returns 0 without using up a read.
                if (_left == 0 || count == 0) return 0;
                _left--;
                return _inner.Read(buffer, offset, 1);
            }

            public override bool CanRead => true;
            /// <summary>
            /// Only reading is supported. Seeking, length, position and writing all throw
            /// NotSupportedException, and Flush does nothing.
            /// </summary>
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
