/*
 * Event data for a file-level error: the file event fields plus the numeric error code and its
 * description, both fixed at construction.
 */
namespace Galtetec.NorbenorLibrary
{
    public class FileErrorEventArgs : FileEventArgs
    {
        public FileErrorEventArgs(string id, JobState state, string cookie, string eventType, string fileName, FileState filestate, int errCode, string errDescription) : base(id, state, cookie, eventType, fileName, filestate)
        {
            ErrorCode = errCode;
            ErrorDescription = errDescription;
        }

        public int ErrorCode { get; private set; }
        
        public string ErrorDescription { get; private set; }
    }
}
