/*
 * Exercises the TCP connection test and the built-in test catalogue without an SSH server: a local
 * TcpListener supplies a port that is open and then closed, and every test created here reports
 * into one shared message list whose newest entry the assertions read. The cases also pin down
 * Run's precedence: a disabled test is skipped even with no endpoint, a missing endpoint is
 * reported even when the token is already cancelled, and a cancelled token is reported instead of
 * any connection result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetworkAssessment.Model;
using NetworkAssessment.Testing;
using Xunit;

namespace Norbenor.Tests.NetworkAssessment
{
    public class NetworkTestBaseTests
    {
        /// <summary>
        /// xUnit builds a fresh class instance per fact, so this list starts empty in each test and
        /// Assert.Empty in the skip case is meaningful.
        /// </summary>
        private readonly List<string> _messages = new List<string>();

        /// <summary>
        /// Passing null leaves the endpoint unset, which the "Endpoint not set." case needs;
        /// otherwise SetEndpoint is called once here, so callers must not call it again.
        /// </summary>
        private TcpConnectionTest CreateTest(string endpoint)
        {
            var test = new TcpConnectionTest { SetMessage = _messages.Add };
            if (endpoint != null)
                test.SetEndpoint(endpoint);
            return test;
        }

        [Fact]
        public void TcpTestPassesAgainstAnOpenPortAndFailsAgainstAClosedOne()
        {
            // Port 0 lets the OS pick a free port; the real number is only known from
            // LocalEndpoint after Start.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;

            var open = CreateTest("127.0.0.1:" + port);
            open.Run(CancellationToken.None);
            Assert.Equal(TestStatus.Passed, open.Status);
            Assert.Equal("Connected to 127.0.0.1:" + port + ".", _messages.Last());

            // Stopping the listener closes the same port, so the second attempt is refused and the
            // error text carries "refused".
            listener.Stop();
            var closed = CreateTest("127.0.0.1:" + port);
            closed.Run(CancellationToken.None);
            Assert.Equal(TestStatus.Failed, closed.Status);
            Assert.StartsWith("Error running TCP connection test: ", _messages.Last());
            Assert.Contains("refused", _messages.Last());

            // The braces are never substituted, so port parsing fails and the message quotes the
            // raw '{port}' text.
            var placeholder = CreateTest("127.0.0.1:{port}");
            placeholder.Run(CancellationToken.None);
            Assert.Equal(TestStatus.Failed, placeholder.Status);
            Assert.StartsWith("Error running TCP connection test: The input string '{port}'", _messages.Last());
        }

        [Fact]
        public void RunReportsSkippedMissingAndBlankEndpointsAndCancellation()
        {
            var disabled = CreateTest(null);
            disabled.IsEnabled = false;
            disabled.Run(CancellationToken.None);
            Assert.Equal(TestStatus.Skipped, disabled.Status);
            Assert.Empty(_messages);

            var noEndpoint = CreateTest(null);
            noEndpoint.Run(new CancellationToken(true));
            Assert.Equal(TestStatus.Failed, noEndpoint.Status);
            Assert.Equal("Endpoint not set.", _messages.Last());

            var blank = CreateTest(" ");
            blank.Run(CancellationToken.None);
            Assert.Equal(TestStatus.Failed, blank.Status);
            Assert.Equal("Invalid endpoint.", _messages.Last());

            // Port 1 is never dialled: the pre-cancelled token yields Cancelled rather than a
            // refused connection.
            var cancelled = CreateTest("127.0.0.1:1");
            cancelled.Run(new CancellationToken(true));
            Assert.Equal(TestStatus.Cancelled, cancelled.Status);
            Assert.Equal("TCP connection test was cancelled.", _messages.Last());
        }

        [Fact]
        public void EndpointCanBeSetOnlyOnce()
        {
            var test = CreateTest("127.0.0.1:1");
            Assert.Throws<System.InvalidOperationException>(() => test.SetEndpoint("127.0.0.1:2"));
        }

        [Fact]
        public void BuiltInTestsGiveTheNorbenorPackage()
        {
            // Assert.Single both checks there is exactly one package or test and returns it.
            var package = Assert.Single(NetworkTestFactory.BuiltInTests);
            Assert.Equal("Norbenor", package.ProductName);
            Assert.False(string.IsNullOrEmpty(package.ErrorMessage));
            var test = Assert.Single(package.Tests);
            Assert.Equal("norbenor.galtetec.com:22", test.Endpoint);
        }
    }
}
