using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using FenbeLio.Tools;
using Application = System.Windows.Application;

namespace FenbeLio
{
    /// <summary>
    /// The start: one instance only, the log, the settings, the tray icon and the main window.
    /// </summary>
    public partial class App : Application
    {
        private Mutex mutex;
        private NotifyIcon notifyIcon;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            bool createdNew;
            mutex = new Mutex(true, "FenbeLio.SingleInstance", out createdNew);
            if (!createdNew)
            {
                mutex = null;
                MessageDialogs.Information("Программа уже запущена.");
                Shutdown();
                return;
            }

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Log.Start();

            // CallDbManager and the licence file expect this folder to exist.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                FenbeLio.Properties.Settings.Default.ApplicationFilesDirectory));
            SettingsManager.UpgradeSettings();
            SettingsManager.CheckSettings();

            notifyIcon = new NotifyIcon();
            notifyIcon.Icon = SystemIcons.Application;
            notifyIcon.Text = AssemblyInformation.GetProductName();
            notifyIcon.DoubleClick += NotifyIcon_DoubleClick;
            notifyIcon.Visible = true;

            MainWindow = new Windows.MainWindow();
            MainWindow.Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            if (notifyIcon != null)
            {
                notifyIcon.Dispose();
            }
            ReleaseMutex();
            Log.Stop();
        }

        /// <summary>
        /// Brings the main window back from the tray.
        /// </summary>
        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            MainWindow.Show();
            MainWindow.WindowState = WindowState.Normal;
            MainWindow.Activate();
        }

        public void ShowBalloon(string text, bool isError)
        {
            notifyIcon.ShowBalloonTip(3000, AssemblyInformation.GetProductName(), text, isError ? ToolTipIcon.Error : ToolTipIcon.Info);
        }

        public void ShutdownApp()
        {
            Shutdown();
        }

        public void ReleaseMutex()
        {
            if (mutex != null)
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
                mutex = null;
            }
        }

        /// <summary>
        /// An exception on the UI thread is shown and then handled, so "continue" keeps the
        /// program running.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ShowException(e.Exception);
            e.Handled = true;
        }

        /// <summary>
        /// An exception on another thread is shown on the UI thread; the runtime ends the process
        /// once the window is closed.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Dispatcher.Invoke(new Action(() => ShowException((Exception)e.ExceptionObject)));
        }

        private void ShowException(Exception exception)
        {
            Log.FatalException("Unhandled exception", exception);
            Windows.ExceptionWindow wnd = new Windows.ExceptionWindow();
            wnd.Body = exception.ToString();
            wnd.ShowDialog();
        }
    }
}
