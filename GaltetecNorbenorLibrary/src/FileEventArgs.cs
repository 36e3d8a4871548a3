/*
 * Event data for a single file within a job, adding the file name and file state to the job
 * fields; all values are set once.
 */
namespace Galtetec.NorbenorLibrary
{
    public class FileEventArgs : JobEventArgs
    {
        public FileEventArgs(string id, JobState state, string cookie, string eventType, string fileName,
                             FileState fileState)
            : base(id, state, cookie, eventType)
        {
            FileName = fileName;
            FileState = fileState;
        }
        
        public string FileName { get; private set;  }
        
        public FileState FileState { get; private set; }
    }
}
