/*
 * Captures a thread and its SynchronizationContext in Initialize so that later actions can run on
 * that thread. An action runs inline when the caller is already there; otherwise it is posted to
 * the context without waiting.
 */
using System;
using System.Threading;

namespace NetworkAssessment
{
    /// <summary>
    /// Runs actions on the thread that called Initialize (the UI thread).
    /// </summary>
    public static class DispatcherHelper
    {
        private static Thread _uiThread;
        private static SynchronizationContext _uiContext;

        public static void Initialize()
        {
            _uiThread = Thread.CurrentThread;
            _uiContext = SynchronizationContext.Current;
        }

        public static void CheckBeginInvokeOnUI(Action action)
        {
            // Before Initialize runs, or when the capturing thread had no context, the action runs
            // inline on whichever thread calls.
            if (_uiContext == null || Thread.CurrentThread == _uiThread)
                action();
            else
                _uiContext.Post(state => action(), null);
        }
    }
}
