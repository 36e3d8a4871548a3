/*
 * Base event data shared by all job and file events: the job id, its state, the cookie and the
 * event type name, each set once at construction.
 */
using System;

namespace Galtetec.NorbenorLibrary
{
    public class JobEventArgs : EventArgs
    {
        public JobEventArgs(string id, JobState state, string cookie, string eventType)
        {
            JobId = id;
            JobState = state;
            Cookie = cookie;
            EventType = eventType;
        }

        public string JobId { get; private set; }

        public JobState JobState { get; private set; }
        
        public string Cookie { get; private set; }
        
        public string EventType { get; private set; }
    }
}
