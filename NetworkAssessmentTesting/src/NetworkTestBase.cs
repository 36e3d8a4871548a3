using NetworkAssessment.Model;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace NetworkAssessment.Testing
{
    /// <summary>
    /// The base class for all network tests.
    /// Specifies data and methods for executing tests and recording and displaying results.
    /// </summary>
    public abstract class NetworkTestBase : INotifyPropertyChanged
    {
        private bool _isEnabled = true;		// whether the user wants to run this test
        private bool _isEndpointSet;		// whether the endpoint has been set
        private string _endpoint;			// the target endpoint tested (if applicable)
        private TestStatus _status;			// the status of the current test

        // the name of the test we're executing
        public abstract string Name { get; }

		/// <summary>
		/// Executes the network test to be performed.
		/// This should never be called directly. Use <see cref="Run"/>.
		/// </summary>
		/// <param name="token">The cancellation token that will be checked between tests to determine whether the user has cancelled the operation.</param>
		protected abstract void PerformSpecificTest(CancellationToken token);

		// the network endpoint the test is checking
		public string Endpoint
        {
            get { return _endpoint; }
            private set
            {
                if (_endpoint == value)
                    return;

                _endpoint = value;
                OnPropertyChanged();
            }
        }

        public virtual string DisplayEndpoint
        {
            get { return Endpoint; }
        }

        // whether the test should run
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (_isEnabled == value)
                    return;

                _isEnabled = value;
                OnPropertyChanged();
            }
        }

        // the status of the current test
        public TestStatus Status
        {
            get { return _status; }
            set
            {
                if (_status == value)
                    return;

                _status = value;
                OnPropertyChanged();
            }
        }

        // the status message for the current test
        public Action<string> SetMessage
        {
            // The private getter lets only this class invoke the message callback.
            private get;
            set;
        }

        /// <summary>
        /// This will be called after the user finishes running all the steps to make a final cleanup for the operation.
        /// </summary>
        public virtual void PerformFinalCleanup()
        {

        }

        #region " Public Methods "

        public event PropertyChangedEventHandler PropertyChanged;
        
		/// <summary>
		/// Sets the network endpoint the test is checking. This should be set only once.
		/// </summary>
		/// <param name="endpoint"></param>
        public void SetEndpoint(string endpoint)
        {
            if (_isEndpointSet)
                throw new InvalidOperationException("Endpoint is already set and can only be set once.");

            Endpoint = endpoint;
            // Setting null or whitespace still uses up the single allowed call; Run then reports
            // "Invalid endpoint."
            _isEndpointSet = true;
        }
        
		/// <summary>
		/// Executes the network test.
		/// SetEndpoint must have been called once before this method is called.
		/// </summary>
		/// <param name="token">The cancellation token that will be checked between tests to determine whether the user has cancelled the operation.</param>
		public void Run(CancellationToken token)
        {
            // Disabled tests are marked Skipped without any message, even if no endpoint was set.
            if (!IsEnabled)
            {
                Status = TestStatus.Skipped;
                return;
            }

            // SetMessage must be assigned before running an enabled test, since it is invoked
            // without a null check. This message goes out before the endpoint check, so
            // DisplayEndpoint may still be null here.
            SetMessageFormat("Starting {0} for {1}...", Name, DisplayEndpoint);
            Status = TestStatus.Running;

            if (!_isEndpointSet)
            {
                SetMessage("Endpoint not set.");
                Status = TestStatus.Failed;
                return;
            }
            // A missing endpoint is reported as Failed even when cancellation was already
            // requested.
            if (token.IsCancellationRequested)
            {
                HandleCancellation();
                return;
            }

            if (string.IsNullOrWhiteSpace(Endpoint))
            {
                SetMessageFormat("Invalid endpoint.");
                Status = TestStatus.Failed;
                return;
            }

            try
            {
                if (token.IsCancellationRequested)
                {
                    HandleCancellation();
                    return;
                }

                // Run never sets a success status, so a test that completes must set Status itself
                // or it stays Running.
                PerformSpecificTest(token);
            }
            catch (Exception e)
            {
                // An exception thrown after cancellation was requested, such as an
                // OperationCanceledException from the token, counts as Cancelled rather than
                // Failed.
                Status = token.IsCancellationRequested ? TestStatus.Cancelled : TestStatus.Failed;
                // The exception text is an argument, so braces in it are shown as they are.
                SetMessageFormat("Error running {0}: {1}", Name, Utility.FlattenExceptionMessages(e));
            }
        }

        #endregion

        #region " Protected Methods "

        protected void HandleCancellation()
        {
            SetMessageFormat("{0} was cancelled.", Name);
            Status = TestStatus.Cancelled;
        }

        protected void SetMessageFormat(string format, params object[] args)
        {
            SetMessage(string.Format(format, args));
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The local copy keeps a handler removed on another thread between the null check and
            // the call from being invoked as null.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
