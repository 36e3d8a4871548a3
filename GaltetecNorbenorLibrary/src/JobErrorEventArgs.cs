/*
 * Event data for a session-level error, carrying the numeric error code and description alongside
 * the job fields; the constructor takes eventType before cookie.
 */
namespace Galtetec.NorbenorLibrary
{
    public class JobErrorEventArgs : JobEventArgs
    {
        public JobErrorEventArgs(string id, JobState state, string eventType, string cookie, int errorCode, string errorDescription)
            : base(id, state, cookie, eventType)
        {
            ErrorCode = errorCode;
            ErrorDescription = errorDescription;
        }

        public int ErrorCode { get; private set; }
        
        public string ErrorDescription { get; private set; }
    }
}
