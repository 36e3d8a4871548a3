namespace NetworkAssessment.Model
{
    /// <summary>
    /// The state of a network test.
    /// </summary>
    public enum TestStatus
    {
        NotRun,
        Running,
        Passed,
        Skipped,
        Failed,
        Cancelled
    }
}
