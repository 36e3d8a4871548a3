/*
 * Builds a NetworkAssessmentViewModel from the built-in test packages, makes it the data context,
 * and routes button clicks to its Run, Cancel and ClearOutput methods. The view model also drives
 * the window: each change to OutputMessages pages the output list down, and its TestsFailed event
 * opens a modal notification owned by this window. Saving writes all output lines to a chosen
 * file, and selected lines can be copied to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using NetworkAssessment.Model;
using NetworkAssessment.Testing;
using NetworkAssessmentTool.Properties;

namespace NetworkAssessmentTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Created once in the constructor and shared by every handler here; it is also the data
        /// context, so bindings see the same instance.
        /// </summary>
        private readonly NetworkAssessmentViewModel _viewModel;

        public MainWindow()
        {
            InitializeComponent();

            List<NetworkTestPackage> tests = null;

            try
            {
                // If loading throws or returns null, the catch leaves tests as null and the view
                // model is built with null.
                tests = NetworkTestFactory.BuiltInTests;
                if (tests == null)
                    throw new InvalidOperationException("Failed to load test package list");
            }
            catch
            {
            }

            _viewModel = new NetworkAssessmentViewModel(tests);

            DataContext = _viewModel;

            RunButton.Click += (sender, args) =>
            {
                _viewModel.Run();
            };

            CancelButton.Click += (sender, args) =>
            {
                _viewModel.Cancel();
            };

            ClearOutputButton.Click += (sender, args) =>
            {
                _viewModel.ClearOutput();
            };

            SaveOutputButton.Click += SaveOutput;

            _viewModel.OutputMessages.CollectionChanged += (sender, args) =>
            {
                TryAutomateOutputBox();
            };

            _viewModel.TestsFailed += ViewModelOnTestsFailed;
        }

        private void ViewModelOnTestsFailed(object sender, TestsFailedEventArgs testsFailedEventArgs)
        {
            // Owner with CenterOwner centres the dialog over this window, and ShowDialog blocks
            // this handler until it closes.
            var d = new TestsFailedNotification(testsFailedEventArgs)
            {
                Title = "Some Tests Failed",
                ShowInTaskbar = false,
                Topmost = true,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            d.ShowDialog();
        }

        private void TryAutomateOutputBox()
        {
            // Scrolls through the list's UI Automation scroll pattern; a large vertical increment
            // moves one page down, so repeated calls keep the newest lines in view.
            var peer = UIElementAutomationPeer.CreatePeerForElement(OutputView);
            var scrollProvider =
                peer.GetPattern(PatternInterface.Scroll) as IScrollProvider;
            // Nothing to do when the list has no scroll pattern or its content fits without
            // scrolling.
            if (scrollProvider == null || !scrollProvider.VerticallyScrollable) return;

            try
            {
                // A failed scroll is ignored; the output itself is already updated.
                scrollProvider.Scroll(ScrollAmount.NoAmount, ScrollAmount.LargeIncrement);
            }
            catch
            {
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancel is requested on every close attempt, before the Closing event is raised.
            _viewModel.Cancel();

            base.OnClosing(e);
        }

        private void SaveOutput(object sender, RoutedEventArgs e)
        {
            // Blocks starting a run while the save dialog is open; the finally re-enables it only
            // if it was enabled before, even if writing throws. A run that ends meanwhile enables
            // it itself.
            var canStart = _viewModel.CanStart;
            _viewModel.CanStart = false;

            try
            {
                var dialog = new SaveFileDialog();
                if (dialog.ShowDialog() == true)
                {
                    // Added before writing so the note is the last line of the saved file.
                    _viewModel.OutputMessages.Add(string.Format("Output saved to {0}.", dialog.FileName));
                    try
                    {
                        File.WriteAllLines(dialog.FileName, _viewModel.OutputMessages);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // The file was not written, so the note gives way to the error.
                        _viewModel.OutputMessages[_viewModel.OutputMessages.Count - 1] = string.Format("Output not saved to {0}: {1}", dialog.FileName, ex.Message);
                    }
                }
            }
            finally
            {
                if (canStart)
                    _viewModel.CanStart = true;
            }
        }

        private void OutputView_OnKeyDown(object sender, KeyEventArgs e)
        {
            // The mask test also accepts Ctrl held together with Shift or Alt.
            if (e.Key != Key.C || (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;

            CopySelectedListViewText();
        }

        private void ListViewMenuCopy_OnClick(object sender, RoutedEventArgs e)
        {
            CopySelectedListViewText();
        }

        private void CopySelectedListViewText()
        {
            // Cast throws if any selected item is not a string; the lines are joined with CRLF.
            var selected = OutputView.SelectedItems.Cast<string>();
            Clipboard.SetText(string.Join("\r\n", selected));
        }
    }
}
