/*
 * Error dialog that shows report text in ErrorInfo and offers four actions: email the text to the
 * configured support address, exit, continue, or restart by releasing the app's mutex, starting a
 * new process from the executable and shutting down.
 */
using System.Windows;
using FenbeLio.Internals;
using System.Diagnostics;

namespace FenbeLio.Windows
{
    public sealed partial class ExceptionWindow : Window
    {
        public ExceptionWindow()
        {
            InitializeComponent();
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            string supportEmail = Properties.Settings.Default.SupportEmail;
            string subject = "Информация по ошибке " + Tools.AssemblyInformation.GetProductName();
            // The email body is whatever ErrorInfo currently holds, including any edits the user
            // made.
            string text = Body;

            Stuff.SendEmail(supportEmail, subject, text);
        }

        public string Body
        {
            get { return ErrorInfo.Text; }
            set { ErrorInfo.Text = value; }
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current as App).ShutdownApp();
        }

        private void ResumeButton_Click(object sender, RoutedEventArgs e)
        {
            // Resume closes the dialog with a true result and lets the caller continue.
            DialogResult = true;
        }

        private void RestartButton_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current as App).ReleaseMutex();
            // The mutex is released before the new process starts, so that process can acquire it.
            Process.Start(Application.ResourceAssembly.Location);
            (Application.Current as App).ShutdownApp();
        }
    }
}
