/*
 * Builds the packages that ship with the tool. There is one package, whose single test checks that
 * a TCP connection opens to port 22 of a fixed server host. The package's error message is the
 * text reported when its tests fail.
 */
using NetworkAssessment.Model;
using System.Collections.Generic;

namespace NetworkAssessment.Testing
{
    /// <summary>
    /// Builds the test packages that ship with the tool.
    /// </summary>
    public static class NetworkTestFactory
    {
        /// <summary>
        /// Each read builds new test objects, so callers running the built-in tests never share
        /// test state.
        /// </summary>
        public static List<NetworkTestPackage> BuiltInTests
        {
            get
            {
                var sshTest = new TcpConnectionTest();
                sshTest.SetEndpoint("norbenor.galtetec.com:22");

                return new List<NetworkTestPackage>
                {
                    new NetworkTestPackage
                    {
                        ProductName = "Norbenor",
                        ErrorMessage = "Some tests failed. Check that your network allows connections to the Norbenor server.",
                        Tests = new List<NetworkTestBase> { sshTest }
                    }
                };
            }
        }
    }
}
