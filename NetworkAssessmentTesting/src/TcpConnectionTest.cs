/*
 * Tests reachability by opening a TCP connection to the endpoint and closing it at once. Success
 * records a message and sets Passed; failures leave PerformSpecificTest as exceptions.
 */
using NetworkAssessment.Model;
using System.Net.Sockets;
using System.Threading;

namespace NetworkAssessment.Testing
{
    /// <summary>
    /// Checks that a TCP connection can be opened to an endpoint given as "host:port".
    /// </summary>
    public class TcpConnectionTest : NetworkTestBase
    {
        public override string Name
        {
            get { return "TCP connection test"; }
        }

        protected override void PerformSpecificTest(CancellationToken token)
        {
            // The split is at the last colon, so "host:22" gives "host" and 22. With no colon the
            // separator is -1 and Substring throws.
            var separator = Endpoint.LastIndexOf(':');
            var host = Endpoint.Substring(0, separator);
            var port = int.Parse(Endpoint.Substring(separator + 1));

            using (var client = new TcpClient())
            {
                // Wait(token) throws OperationCanceledException if the token is cancelled first.
                // The using block disposes the client either way.
                client.ConnectAsync(host, port, token).AsTask().Wait(token);
            }

            SetMessageFormat("Connected to {0}.", Endpoint);
            Status = TestStatus.Passed;
        }
    }
}
