/*
 * Dialog that shows a TestsFailedEventArgs through data binding, with its close button simply
 * closing the window.
 */
using System.Windows;

namespace NetworkAssessmentTool
{
    /// <summary>
    /// Interaction logic for TestsFailedNotification.xaml
    /// </summary>
    public partial class TestsFailedNotification
    {
        public TestsFailedNotification(TestsFailedEventArgs model)
        {
            InitializeComponent();

            DataContext = model;

            CloseButton.Click += (sender, args) =>
            {
                Close();
            };
        }
    }
}
