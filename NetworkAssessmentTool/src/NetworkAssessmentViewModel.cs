/*
 * A view model for a user interface: the user picks one of several test packages, its tests run on
 * a background task, their messages collect in OutputMessages, and the run can be cancelled. The
 * constructor points each test's SetMessage at RunDispatcherAction, so messages sent from the
 * worker are added through DispatcherHelper. Run logs adapter details, runs the selected package's
 * tests, and then, through the dispatcher, resets CanStart and CanCancel and may raise
 * TestsFailed. Cancel signals the shared token, cleans up the tests and waits for the run, then
 * replaces the token source so the next Run gets a fresh token.
 */
using NetworkAssessment;
using NetworkAssessment.Model;
using NetworkAssessment.Testing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NetworkAssessmentTool
{
    public class NetworkAssessmentViewModel : INotifyPropertyChanged
    {
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// TestsFailed is raised once at the end of a run, and only if a handler is attached and at
        /// least one selected test has Status Failed.
        /// </summary>
        public delegate void TestsFailedHandler(object sender, TestsFailedEventArgs e);
        public event TestsFailedHandler TestsFailed;
        #endregion


        #region Fields
        private bool _canCancel;
        private bool _canStart;
        private Task _currentRunTask;
        private NetworkTestPackage _selectedPackage;
        /// <summary>
        /// The source is created here so the first Run already has a live token.
        /// </summary>
        private CancellationTokenSource _tokenSource = new CancellationTokenSource();
        #endregion


        #region Properties
        public ObservableCollection<NetworkTestPackage> TestPackages { get; private set; }

        public NetworkTestPackage SelectedPackage { get { return _selectedPackage; } set { if (_selectedPackage == value) return; _selectedPackage = value; OnPropertyChanged(); } }

        public bool CanStart { get { return _canStart; } set { if (_canStart == value) return; _canStart = value; OnPropertyChanged(); } }

        public bool CanCancel { get { return _canCancel; } set { if (_canCancel == value) return; _canCancel = value; OnPropertyChanged(); } }

        public ObservableCollection<string> OutputMessages { get; private set; }
        #endregion


        #region Constructors
        /// <summary>
        /// A null package list counts as empty. In that case TestPackages and SelectedPackage stay
        /// null and DispatcherHelper is not initialized.
        /// </summary>
        public NetworkAssessmentViewModel(IEnumerable<NetworkTestPackage> packages)
        {
            OutputMessages = new ObservableCollection<string>();
            var packageList = (packages ?? new List<NetworkTestPackage>()).ToList();
            if (!packageList.Any())
            {
                OutputMessages.Add("Must have at least one test package");
                CanStart = false;
                CanCancel = false;
                return;
            }
            DispatcherHelper.Initialize();
            // DispatcherHelper must be initialized before any test can send a message, because
            // every message goes through RunDispatcherAction.
            packageList.SelectMany(pkg => pkg.Tests).ToList().ForEach(test => test.SetMessage = (m) => { RunDispatcherAction(() => { OutputMessages.Add(m); }); });
            this.TestPackages = new ObservableCollection<NetworkTestPackage>(packageList);
            this.SelectedPackage = this.TestPackages.FirstOrDefault();
            CanStart = true;
        }
        #endregion


        #region Public Methods
        public void Run()
        {
            // Both flags change before the running check, so an "Already running" call still
            // leaves CanStart false and CanCancel true.
            CanStart = false;
            CanCancel = true;
            if (this._currentRunTask != null && !this._currentRunTask.IsCanceled && !this._currentRunTask.IsCompleted)
            {
                OutputMessages.Add("Already running.");
                return;
            }
            OutputNetworkInformation();
            OutputMessages.Add($"Starting tests for {this.SelectedPackage.ProductName}");
            // _currentRunTask holds the continuation, not the test task. The "already running"
            // check and Cancel's wait therefore cover the tests and the final UI update together.
            // The token is taken once, so a Cancel that replaces the source still reaches every
            // test of this run.
            var token = _tokenSource.Token;
            this._currentRunTask = Task.Factory.StartNew(() =>
            {
                // Tests run one after another on a single task, and every test gets the same
                // token. If the token is already cancelled, StartNew skips this delegate. The
                // continuation below still runs, so "Done." is logged and the flags are reset.
                this.SelectedPackage.Tests.ToList().ForEach(test => { test.Run(token); });
            }, token).ContinueWith((task) =>
            {
                RunDispatcherAction(() =>
                {
                    OutputMessages.Add("Done.");
                    CanStart = true;
                    CanCancel = false;
                    // Failure is read from each test's Status after the run, so a cancelled test
                    // counts only if it set Failed itself.
                    var failedTests = this.SelectedPackage.Tests.Where(test => test.Status == TestStatus.Failed).ToList();
                    if (failedTests.Any() && this.TestsFailed != null)
                    {
                        this.TestsFailed(this, new TestsFailedEventArgs(this.SelectedPackage.ErrorMessage, failedTests));
                    }
                });
            });
        }

        /// <summary>
        /// Writes one entry per adapter on the calling thread before the tests start. It skips any
        /// adapter whose IPv4 properties are null or that throws NetworkInformationException.
        /// </summary>
        private void OutputNetworkInformation()
        {
            OutputMessages.Add("Reading Network Information...");
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces().ToList();

            networkInterfaces.ForEach(adapter =>
            {
                var sb = new StringBuilder();
                sb.AppendFormat("Adapter {0}", adapter.Name);

                var properties = adapter.GetIPProperties();
                try
                {
                    var ip4Properties = properties.GetIPv4Properties();
                    if (ip4Properties == null)
                        return;
                    // With DHCP this gives "Adapter X: DHCP Enabled" and a newline. Without DHCP,
                    // AppendLine(string.Empty) just ends the name line.
                    sb.AppendLine(ip4Properties.IsDhcpEnabled ? ": DHCP Enabled" : string.Empty);
                    properties.UnicastAddresses.ToList().ForEach(address =>
                    {
                        sb.AppendLine(address.Address.ToString());
                    });
                    OutputMessages.Add(sb.ToString());
                }
                catch (NetworkInformationException) { }
            });
        }

        public void Cancel()
        {
            // Cancelling when nothing has run still cancels and replaces the source. Cleanup is
            // called while the tests may still be running. The wait then gives up after 15
            // seconds, even if the run has not finished.
            this._tokenSource.Cancel();
            if (_currentRunTask != null)
            {
                this.SelectedPackage.Tests.ToList().ForEach(test => test.PerformFinalCleanup());
                Task.WaitAll(new Task[] { this._currentRunTask }, TimeSpan.FromSeconds(15));
            }
            this._tokenSource.Dispose();
            this._tokenSource = new CancellationTokenSource();
        }

        public void ClearOutput() { this.OutputMessages.Clear(); }

        /// <summary>
        /// Exceptions from the action are caught on the UI side and appended as text, so a failed
        /// update shows in the output instead of being thrown.
        /// </summary>
        private void RunDispatcherAction(Action actualAction)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                try { actualAction(); }
                catch (Exception ex) { OutputMessages.Add(ex.ToString()); }
            });
        }
        #endregion


        #region Helper Methods
        /// <summary>
        /// CallerMemberName fills in the calling setter's name, for example "CanStart", so bindings
        /// are notified for that property.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }
        #endregion
    }
}
