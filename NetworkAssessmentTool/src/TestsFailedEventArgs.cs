/*
 * Event data carrying a message and a read-only copy of the failed tests; a null list becomes
 * empty, and later changes to the caller's sequence do not show here.
 */
using System;
using System.Collections.Generic;
using NetworkAssessment.Testing;

namespace NetworkAssessmentTool
{
    public class TestsFailedEventArgs : EventArgs
    {
        public TestsFailedEventArgs(string message, IEnumerable<NetworkTestBase> failedTests = null)
        {
            FailedTests = failedTests == null
                ? new List<NetworkTestBase>().AsReadOnly()
                : new List<NetworkTestBase>(failedTests).AsReadOnly();
            Message = message;
        }

        public IEnumerable<NetworkTestBase> FailedTests { get; private set; }

        public string Message { get; private set; }
    }
}
