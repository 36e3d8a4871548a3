/*
 * Converts the transfer library's session, file and policy enums into this library's job, file and
 * priority types, and turns priorities back into policies. It also provides argument guards and a
 * byte-based progress percentage. The Create*Event methods build event-args objects from a
 * SessionStats snapshot, plus a FileStats snapshot for per-file events. Every factory converts the
 * session state through ToJobState, and the file-level ones also convert through ToFileState. An
 * unmapped enum value therefore stops at a Debug.Assert in debug builds, and in release builds it
 * becomes a plain numeric cast.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using Norbenor.Transfer;

namespace Galtetec.NorbenorLibrary
{
    internal static class Utility
    {
        /// <summary>
        /// The switch maps the seven listed states by name, so their numeric values in the two
        /// enums do not need to match.
        /// </summary>
        public static JobState ToJobState(this SessionState state)
        {
            switch (state)
            {
                case SessionState.Submitted: return JobState.Submitted;
                case SessionState.Authenticating: return JobState.Authenticating;
                case SessionState.Connecting: return JobState.Connecting;
                case SessionState.Failed: return JobState.Failed;
                case SessionState.Finished: return JobState.Finished;
                case SessionState.Started: return JobState.Started;
                case SessionState.Transferring: return JobState.Transferring;
            }
            // For values not mapped above, release builds fall through to a numeric cast, which
            // only works when the enum values match.
            Debug.Assert(false, "Invalid SessionState", "SessionState: {0}", state);
            return (JobState)state;
        }

        /// <summary>
        /// The parameter type is fully qualified because the unqualified FileState here resolves to
        /// this namespace's own FileState, which is the return type. Only Failed, Finished and
        /// Transferring are mapped by name.
        /// </summary>
        public static FileState ToFileState(this Norbenor.Transfer.FileState state)
        {
            switch (state)
            {
                case Norbenor.Transfer.FileState.Failed: return FileState.Failed;
                case Norbenor.Transfer.FileState.Finished: return FileState.Finished;
                case Norbenor.Transfer.FileState.Transferring: return FileState.Transferring;
            }
            Debug.Assert(false, "Invalid FileState", "FileState: {0}", state);
            return (FileState)state;
        }
        
        /// <summary>
        /// This method and ToPolicy are inverses for the four named members, so High becomes
        /// JobPriority.High and converts back to Policy.High.
        /// </summary>
        public static JobPriority ToPriority(this Policy policy)
        {
            switch (policy)
            {
                case Policy.High: return JobPriority.High;
                case Policy.Normal: return JobPriority.Normal;
                case Policy.Fixed: return JobPriority.Fixed;
                case Policy.Low: return JobPriority.Low;
            }
            Debug.Assert(false, "Invalid Policy", "Policy: {0}", policy);
            return (JobPriority)policy;
        }

        public static Policy ToPolicy(this JobPriority priority)
        {
            switch (priority)
            {
                case JobPriority.High: return Policy.High;
                case JobPriority.Normal: return Policy.Normal;
                case JobPriority.Fixed: return Policy.Fixed;
                case JobPriority.Low: return Policy.Low;
            }
            Debug.Assert(false, "Invalid JobPriority", "JobPriority: {0}", priority);
            return (Policy)priority;
        }

        /// <summary>
        /// Returns a value from 0 to 100 for normal input, and 0 when the total is unknown or zero.
        /// </summary>
        public static double CalculateProgress(ulong totalBytes, ulong writtenBytes)
        {
            // Without this guard, a zero total would make the double division give NaN for zero
            // written bytes, or Infinity otherwise, instead of throwing.
            if (totalBytes == 0) return 0d;
            // The cast to double comes before the division, so 250 written of 1000 gives 0.25 *
            // 100 = 25. Integer division would give 0 for any partial progress.
            return (double)writtenBytes / totalBytes * 100;
        }

        /// <summary>
        /// Null is checked first, so a null argument throws ArgumentNullException with the given
        /// name and is never enumerated.
        /// </summary>
        public static void ThrowIfNullOrEmpty(IEnumerable argument, string argumentName)
        {
            ThrowIfNull(argument, argumentName);
            ThrowIfEmpty(argument, argumentName);
        }

        /// <summary>
        /// Because string is also IEnumerable, a string argument binds to this more specific
        /// overload. It is compared with string.Empty rather than enumerated.
        /// </summary>
        public static void ThrowIfNullOrEmpty(string argument, string argumentName)
        {
            ThrowIfNull(argument, argumentName);
            ThrowIfEmpty(argument, argumentName);
        }

        public static void ThrowIfEmpty(string argument, string argumentName)
        {
            // Only an exact empty string is rejected. Whitespace passes.
            if (argument == string.Empty)
                throw new ArgumentException(string.Format("{0} cannot be empty", argumentName));
        }

        /// <summary>
        /// Any stops at the first element, so at most one item is pulled from a lazily produced
        /// sequence.
        /// </summary>
        public static void ThrowIfEmpty(IEnumerable argument, string argumentName)
        {
            // Cast<object> is used so that a non-generic IEnumerable can be checked with Any.
            if (!argument.Cast<object>().Any())
                throw new ArgumentException(string.Format("{0} cannot be empty", argumentName));
        }

        public static void ThrowIfNull(object argument, string argumentName)
        {
            if (argument == null)
                throw new ArgumentNullException(argumentName);
        }

        public static JobEventArgs CreateJobEvent(SessionStats sessionStats, string eventType)
        {
            // The session state goes through ToJobState, so any unmapped state asserts here in
            // debug builds.
            return new JobEventArgs(sessionStats.Id, sessionStats.State.ToJobState(), sessionStats.Cookie, eventType);
        }

        public static JobErrorEventArgs CreateSessionErrorEvent(SessionStats sessionStats, string eventType)
        {
            // The error code and description come from the session stats, not from any file.
            return new JobErrorEventArgs(sessionStats.Id, sessionStats.State.ToJobState(), eventType, sessionStats.Cookie, sessionStats.ErrorCode, sessionStats.ErrorDescription);
        }

        public static JobRateModificationEventArgs CreateRateModificationEvent(SessionStats sessionStats, string eventType)
        {
            // The target and minimum rates are passed through in kbps, and the session's Policy is
            // converted to a JobPriority.
            return new JobRateModificationEventArgs(sessionStats.Id, sessionStats.State.ToJobState(), sessionStats.Cookie, eventType, sessionStats.TargetRateKbps, sessionStats.MinRateKbps, sessionStats.Policy.ToPriority());
        }

        public static FileEventArgs CreateFileEvent(SessionStats sessionStats, FileStats fileStats, string eventType)
        {
            // The file name and state are read from the FileStats fields, and the file state goes
            // through ToFileState.
            return new FileEventArgs(sessionStats.Id, sessionStats.State.ToJobState(), sessionStats.Cookie, eventType, fileStats.name, fileStats.state.ToFileState());
        }

        public static ProgressEventArgs CreateProgressEvent(SessionStats sessionStats, FileStats fileStats, string eventType)
        {
            // Total progress uses PreCalcTotalBytes, which is filled only because StartTransfer
            // sets preCalculateJobSize.
            return new ProgressEventArgs(sessionStats.Id, sessionStats.State.ToJobState(), sessionStats.Cookie, eventType, fileStats.name, fileStats.state.ToFileState(), sessionStats.PreCalcTotalBytes, sessionStats.TotalWrittenBytes, fileStats.sizeBytes, fileStats.writtenBytes);
        }

        public static FileErrorEventArgs CreateFileErrorEvent(SessionStats sessionStats, FileStats fileStats, string eventType)
        {
            // The error code and description come from the file's own stats, unlike
            // CreateSessionErrorEvent, which reads them from the session.
            return new FileErrorEventArgs(sessionStats.Id, sessionStats.State.ToJobState(), sessionStats.Cookie, eventType, fileStats.name, fileStats.state.ToFileState(), fileStats.errCode, fileStats.errDescription);
        }
    }
}
