using System.Collections.Generic;
using NetworkAssessment.Testing;

namespace NetworkAssessment.Model
{
    /// <summary>
    /// The network tests of one product, run in order.
    /// </summary>
    public class NetworkTestPackage
    {
        public string ProductName { get; set; }

        // shown above the failed tests when any test of the package fails
        public string ErrorMessage { get; set; }

        public List<NetworkTestBase> Tests { get; set; }
    }
}
