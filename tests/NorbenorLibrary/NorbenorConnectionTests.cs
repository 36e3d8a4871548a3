/*
 * Integration tests that drive the connection class against the local SSH server described by
 * LocalServer, using fresh shared directories per test so sender and server account can both
 * write. Helpers build the connection, write seeded random files whose bytes are reproducible, and
 * turn the first Progress event into a task. Each test starts jobs, awaits WaitAsync, then checks
 * job state, counters, raised events and the bytes that actually landed on disk, covering send and
 * receive, bad credentials, listing, checksums and deletion, suspend and resume, stop and
 * cancellation, overwrite and resume flags, and disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Galtetec.NorbenorLibrary;
using Norbenor.Transfer;
using Xunit;

namespace Norbenor.Tests.NorbenorLibrary
{
    public class NorbenorConnectionTests
    {
        /// <summary>
        /// The optional password lets the credential test pass a wrong one; every other test uses
        /// the server's account, and each connection gets its own rate tracker.
        /// </summary>
        private static NorbenorConnection Connect(string password = LocalServer.Password)
        {
            return new NorbenorConnection(new TransferRateTracker(), LocalServer.Host, LocalServer.User, password) { TcpPort = LocalServer.Port };
        }

        /// <summary>
        /// Content depends only on size and seed, so seed 1 and seed 2 or 9 give distinct files
        /// that tests can tell apart byte for byte.
        /// </summary>
        private static string WriteFile(string directory, string name, int size, int seed = 1)
        {
            var content = new byte[size];
            new Random(seed).NextBytes(content);
            var path = Path.Combine(directory, name);
            System.IO.File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// TrySetResult is used because Progress keeps firing after the first event and a second
        /// completion must be ignored rather than throw; the handler must be attached before the
        /// transfer reports progress.
        /// </summary>
        private static Task FirstProgress(IJob job)
        {
            var progress = new TaskCompletionSource<bool>();
            job.Progress += (o, e) => progress.TrySetResult(true);
            return progress.Task;
        }

        [Fact]
        public async Task SendAndReceiveFilesWithTheirEvents()
        {
            var local = LocalServer.CreateSharedDirectory();
            var remote = LocalServer.CreateSharedDirectory();
            var first = WriteFile(local, "first.bin", 100000);
            var second = WriteFile(local, "second.bin", 5000, 2);
            using (var connection = Connect())
            {
                // The cookie given here comes back unchanged on the job and on event arguments.
                var job = connection.StartSend(new[] { first, second }, remote, true, false, "cookie-1");
                var events = new List<string>();
                // Handlers are attached after StartSend, and the lists are locked because events
                // may be raised off the test thread.
                job.JobEvent += (o, e) => { lock (events) events.Add(e.EventType); };
                var fileStops = new List<string>();
                job.FileStop += (o, e) => { lock (fileStops) fileStops.Add(e.FileName); };

                Assert.Same(job, await job.WaitAsync());
                Assert.Equal(JobState.Finished, job.State);
                Assert.Equal(100, job.TotalProgress);
                Assert.Equal(2, job.FilesComplete);
                Assert.Equal(2, job.TotalFiles);
                // 100000 plus 5000 bytes from the two files gives 105000.
                Assert.Equal(105000UL, job.TotalTransferredBytes);
                Assert.Equal("cookie-1", job.Cookie);
                Assert.Equal(JobDirection.Send, job.Direction);
                // FileStop fires once per file, in the order the files were passed in.
                Assert.Equal(new[] { first, second }, fileStops);
                Assert.Contains("STATS", events);
                Assert.Equal("SESSIONSTOP", events.Last());

                Assert.Contains(connection.GetAllJobs(), j => j.Id == job.Id && j.State == JobState.Finished);
                var found = connection.GetJobById(job.Id);
                // Lookup by id returns a new job object for the same transfer, so reference
                // equality with the started job cannot be relied on.
                Assert.NotSame(job, found);
                Assert.Equal(JobState.Finished, found.State);
                Assert.Throws<FaspManagerException>(() => connection.GetJobById("no-such-job"));

                var back = Path.Combine(local, "back");
                Directory.CreateDirectory(back);
                // Receiving pulls the file that was just sent back into a separate local folder,
                // closing the round trip for the byte comparison.
                var received = connection.StartReceive(Path.Combine(remote, "first.bin"), back);
                await received.WaitAsync();
                Assert.Equal(JobDirection.Receive, received.Direction);
                Assert.Equal(System.IO.File.ReadAllBytes(first), System.IO.File.ReadAllBytes(Path.Combine(back, "first.bin")));
            }
        }

        [Fact]
        public async Task WrongPasswordIsReportedAsInvalidCredentials()
        {
            var local = LocalServer.CreateSharedDirectory();
            using (var connection = Connect("wrong"))
            {
                var job = connection.StartSend(WriteFile(local, "file.bin", 10), local);
                await Assert.ThrowsAsync<InvalidCredentialsNorbenorException>(() => job.WaitAsync());
                Assert.Equal(JobState.Failed, job.State);
                // A second wait on the already failed job throws exactly NorbenorException, not
                // the credentials subtype, since ThrowsAsync matches the exact type; the message
                // is the server's refusal text.
                var late = await Assert.ThrowsAsync<NorbenorException>(() => job.WaitAsync());
                Assert.Equal("Permission denied (password).", late.Message);
                // File listing reports the same bad login through its own exception type.
                Assert.Throws<FileInfoInvalidCredentialsNorbenorException>(() => connection.ListFiles(local));
            }
        }

        [Fact]
        public async Task ListFilesMd5AndDelete()
        {
            var local = LocalServer.CreateSharedDirectory();
            var remote = LocalServer.CreateSharedDirectory();
            Directory.CreateDirectory(Path.Combine(remote, "sub"));
            var source = WriteFile(local, "data.bin", 2048);
            using (var connection = Connect())
            {
                await connection.StartSend(source, remote).WaitAsync();
                var sent = Path.Combine(remote, "data.bin");
                // Leaving only owner read makes the listing report plain Read permission for this
                // entry.
                System.IO.File.SetUnixFileMode(sent, UnixFileMode.UserRead);

                var files = connection.ListFiles(remote).ToList();
                // Entries come back sorted by name here, so index 0 is the file and index 1 the
                // directory.
                Assert.Equal(new[] { "data.bin", "sub" }, files.Select(f => f.Name));
                Assert.Equal(2048, files[0].Size);
                Assert.False(files[0].IsDirectory);
                Assert.Equal(RemoteFilePermissions.Read, files[0].Permissions);
                // Only the calendar date is compared, tolerating any time-of-day or precision
                // difference between the listing and the local file system.
                Assert.Equal(System.IO.File.GetLastWriteTimeUtc(sent).Date, files[0].ModifiedTime.Date);
                Assert.True(files[1].IsDirectory);

                // The expected checksum is the lower-case hex MD5 of the local source, matching
                // the format GetMd5CheckSum returns.
                var digest = Convert.ToHexString(MD5.HashData(System.IO.File.ReadAllBytes(source))).ToLowerInvariant();
                Assert.Equal(digest, connection.GetMd5CheckSum(sent));

                connection.Delete(sent);
                connection.Delete(Path.Combine(remote, "sub"));
                // Deleting both the file and the empty subdirectory must leave the remote folder
                // with no entries at all.
                Assert.Empty(Directory.GetFileSystemEntries(remote));
                var missing = Assert.Throws<NorbenorException>(() => connection.ListFiles(sent));
                Assert.Equal("No such file or directory", missing.Message);
            }
        }

        [Fact]
        public async Task SuspendHoldsTheProgressAndResumeFinishes()
        {
            var local = LocalServer.CreateSharedDirectory();
            var source = WriteFile(local, "slow.bin", 100000);
            using (var connection = Connect())
            {
                // A low target rate stretches the 100000-byte send long enough to suspend it
                // mid-transfer.
                connection.TargetKpbs = 400;
                var remote = LocalServer.CreateSharedDirectory();
                var job = connection.StartSend(source, remote);
                var modifications = new List<ulong>();
                job.RateModification += (o, e) => { lock (modifications) modifications.Add(e.TargetRate); };
                await FirstProgress(job);

                job.Suspend();
                Assert.Equal(JobState.Suspended, job.State);
                job.Priority = JobPriority.High;
                // The first pause lets in-flight progress settle; progress sampled then must not
                // move over the next 500 ms while suspended.
                await Task.Delay(300);
                var held = job.TotalProgress;
                await Task.Delay(500);
                Assert.Equal(held, job.TotalProgress);
                Assert.True(held < 100);

                job.Resume();
                // Raising the rate after Resume lets the rest finish quickly; the recorded rate
                // changes start at 0 and end at this 100000.
                job.TargetRate = 100000;
                await job.WaitAsync();
                Assert.Equal(JobState.Finished, job.State);
                Assert.Equal(System.IO.File.ReadAllBytes(source), System.IO.File.ReadAllBytes(Path.Combine(remote, "slow.bin")));
                Assert.Equal(0UL, modifications.First());
                Assert.Equal(100000UL, modifications.Last());
                // Priority set while suspended survives the resume and the end of the job.
                Assert.Equal(JobPriority.High, job.Priority);
                Assert.InRange(job.ElapsedSec, 0UL, 60UL);
            }
        }

        [Fact]
        public async Task StopAndACancelledWaitEndTheTransfer()
        {
            var local = LocalServer.CreateSharedDirectory();
            var source = WriteFile(local, "slow.bin", 100000);
            using (var connection = Connect())
            {
                connection.TargetKpbs = 400;
                var stopped = connection.StartSend(source, LocalServer.CreateSharedDirectory(), true, false, "stop-cookie");
                JobErrorEventArgs sessionError = null;
                stopped.SessionError += (o, e) => sessionError = e;
                await FirstProgress(stopped);
                // The wait is taken before Stop so it is already pending; Stop then faults it with
                // error code 28, raises SessionError with the cookie and leaves the job Failed.
                var stoppedWait = stopped.WaitAsync();
                stopped.Stop();
                var error = await Assert.ThrowsAsync<NorbenorException>(() => stoppedWait);
                Assert.Equal(28, error.ErrorCode);
                Assert.Equal("SESSIONERROR", sessionError.EventType);
                Assert.Equal("stop-cookie", sessionError.Cookie);
                Assert.Equal(JobState.Failed, stopped.State);

                var cancelled = connection.StartSend(source, LocalServer.CreateSharedDirectory());
                var tokenSource = new CancellationTokenSource();
                // Cancelling the token ends only the wait; ThrowsAnyAsync also accepts
                // TaskCanceledException, and progress below 100 shows the file had not completed.
                var wait = cancelled.WaitAsync(tokenSource.Token);
                tokenSource.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => wait);
                Assert.True(cancelled.TotalProgress < 100);
            }
        }

        [Fact]
        public async Task OverwriteAndResumeFlags()
        {
            var local = LocalServer.CreateSharedDirectory();
            var remote = LocalServer.CreateSharedDirectory();
            var source = WriteFile(local, "file.bin", 20000);
            var target = WriteFile(remote, "file.bin", 20000, 9);
            // Octal 666 lets the server's account rewrite the pre-existing target.
            System.IO.File.SetUnixFileMode(target, (UnixFileMode)Convert.ToInt32("666", 8));
            var other = System.IO.File.ReadAllBytes(target);
            using (var connection = Connect())
            {
                // With overwrite off, the differing target of the same size is left untouched.
                await connection.StartSend(source, remote, true, false, null).WaitAsync();
                Assert.Equal(other, System.IO.File.ReadAllBytes(target));

                // With overwrite on, all 20000 bytes are sent and the target becomes a copy of the
                // source.
                var overwritten = connection.StartSend(source, remote, true, true, null);
                await overwritten.WaitAsync();
                Assert.Equal(System.IO.File.ReadAllBytes(source), System.IO.File.ReadAllBytes(target));
                Assert.Equal(20000UL, overwritten.TotalTransferredBytes);

                // Truncating the target to the source's first 5000 bytes lets a plain send resume:
                // only 20000 minus 5000, that is 15000 bytes, move, yet progress still reaches
                // 100.
                System.IO.File.WriteAllBytes(target, System.IO.File.ReadAllBytes(source).Take(5000).ToArray());
                var resumed = connection.StartSend(source, remote, true, false, null);
                await resumed.WaitAsync();
                Assert.Equal(System.IO.File.ReadAllBytes(source), System.IO.File.ReadAllBytes(target));
                Assert.Equal(15000UL, resumed.TotalTransferredBytes);
                Assert.Equal(100, resumed.TotalProgress);
            }
        }

        [Fact]
        public async Task DisposeReleasesTheSharedConnection()
        {
            var local = LocalServer.CreateSharedDirectory();
            var source = WriteFile(local, "file.bin", 1000);
            string firstId;
            using (var connection = Connect())
            {
                var job = connection.StartSend(source, LocalServer.CreateSharedDirectory());
                await job.WaitAsync();
                firstId = job.Id;
            }

            // A new connection after disposal starts with an empty job list and issues a different
            // job id.
            using (var connection = Connect())
            {
                Assert.Empty(connection.GetAllJobs());
                var job = connection.StartSend(source, LocalServer.CreateSharedDirectory());
                await job.WaitAsync();
                Assert.NotEqual(firstId, job.Id);
            }
        }
    }
}
