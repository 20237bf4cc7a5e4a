/*
 * Hosts the main application window: the constructor tags the title with the assembly version,
 * builds the modem controls and restores the saved screen position, and the Loaded handler then
 * applies modem settings and may send the window straight to the tray. Menu commands are routed
 * handlers that either call into ModemsContainer directly or open an owned child window and act
 * only when its dialog returns true. Minimizing hides the window instead of leaving it on the
 * taskbar. On closing, the modems are shut down through ModemsContainer first and the window
 * position is then written back to the settings store.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;

using System.Threading;

using FenbeLio.Tools;
using FenbeLio.Internals;

namespace FenbeLio.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // The version is appended to whatever title the XAML set, so the XAML title stays the
            // base text.
            Title = Title + " v" + AssemblyInformation.GetVersion();

            // The modem controls are created here, before Loaded, so that Window_Loaded can push
            // settings into controls that already exist.
            ModemsContainer.LoadModemControls();

            LoadPositionSettings();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ModemsContainer.UpdateModemsSettings();

            // When the tray setting is on, the window is hidden as soon as it loads, so the
            // application starts with only the tray presence.
            if (SettingsManager.IsMinimizeInTray())
            {
                MinimizeToTray();
            }
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Any minimize, from the title bar or the taskbar, is turned into a hide, so the
            // minimized window never stays on the taskbar.
            if (this.WindowState == System.Windows.WindowState.Minimized)
            {
                MinimizeToTray();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Modems are closed before the position is saved, so a failure while saving settings
            // cannot leave them open.
            ModemsContainer.Close();

            SavePositionSettings();
        }
        
        private void LoadPositionSettings()
        {
            double left = SettingsManager.GetWindowLeftPosition();
            double top = SettingsManager.GetWindowTopPosition();

            // Saved coordinates are applied only if CheckWindowPosition accepts them; otherwise
            // the XAML startup location stays in effect and only a warning is logged.
            if (Internals.Stuff.CheckWindowPosition(left, top))
            {
                // WPF ignores Left and Top at startup unless the startup location is Manual, so it
                // must be set before the coordinates.
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                this.Left = left;
                this.Top = top;
            }
            else
            {
                Log.Warn("Incorrect MainWindow Pos: "+left+" : "+top);
            }
        }

        private void SavePositionSettings()
        {
            SettingsManager.SetWindowPosition(this.Left, this.Top);
            // Save persists every pending setting, not only the position just set.
            SettingsManager.Save();
        }

        private void UIExceptionItem_Click(object sender, RoutedEventArgs e)
        {
            throw new NotImplementedException();
        }

        private void TExceptionItem_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the handler above, this raises the exception on a new background thread
            // rather than on the dispatcher thread.
            new Thread(() => { throw new NotImplementedException(); }).Start();
        }

        private void HandleSettingsCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Log.Info("Settings Menu Entering");
            SettingsWindow wnd = new SettingsWindow();
            wnd.Owner = this;
            // Common modem settings are re-applied only when the settings dialog is accepted; a
            // cancel leaves the running modems untouched.
            if (wnd.ShowDialog() == true)
            {
                ModemsContainer.UpdateModemsCommonSettings();
            }
        }

        private void HandleActivateCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Log.Info("Activation Menu Entering");
            ActivateWindow wnd = new ActivateWindow();
            wnd.Owner = this;
            if (wnd.ShowDialog() == true)
            {
                Log.Info("New Modem Activated: "+wnd.ModemIMEI);
                ModemsContainer.UpdateActivation();
            }
        }

        private void HandleAboutCommand(object sender, ExecutedRoutedEventArgs e)
        {
            AboutWindow wnd = new AboutWindow();
            wnd.Owner = this;
            wnd.ShowDialog();
        }

        private void HandleCloseCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        private void HandleOpenRecordsDirectoryCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Log.Info("OpenRecordsDirectory Menu Entering");
            string recordsDirectory = Properties.Settings.Default.RecordsDirectory;
            try
            {
                // Passing a folder path to Process.Start opens it through the shell; a missing or
                // empty path throws, which the catch turns into a log entry and an error box.
                Process.Start(recordsDirectory);
            }
            catch (Exception ex)
            {
                Log.Warn("Can't open records dir: path: "+recordsDirectory+", ex: "+ex.ToString());
                MessageBox.Show("Ошибка открытия папки: " + recordsDirectory, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void HandleAddModemCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Log.Info("AddModem Menu Entering");
            ModemsContainer.AddNewModem();
        }

        private void HandleCheckForUpdatesCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Log.Info("CheckForUpdates Menu Entering");
            string newVersion = ApplicationUpdater.GetAvailableNewVersion();
            // A null version means the update source could not be read, which gets a warning
            // instead of a "no updates" message.
            if (newVersion != null)
            {
                Log.Info("New version: "+newVersion);
                string currentVersion = AssemblyInformation.GetVersion();
                // A true result leads to the download offer; any other result is reported as
                // already having the latest version.
                if (ApplicationUpdater.CompareVersions(currentVersion, newVersion))
                {
                    MessageBoxResult mbResult = MessageBox.Show("Доступна новая версия программы: " + newVersion + ".\n"+
                                                                "Ваша текущая версия программы: " + currentVersion + ".\n\n" +
                                                                "Перейти на сайт для скачивания новой версии программы?",
                                                                "Доступны обновления",
                                                                MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
                    // Of the three buttons, only Yes opens the update page; No and Cancel both do
                    // nothing.
                    if (mbResult == MessageBoxResult.Yes)
                    {
                        Log.Info("Opening site for update");
                        Process.Start(ApplicationUpdater.Uri);
                    }
                }
                else
                {
                    MessageBox.Show("Вы используете последнюю версию программы.", "Обновлений нет",
                                                                MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("Не удалось получить данные о новой версии программы.", "Предупреждение",
                                                                MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void HandleStartAllCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Log.Info("StartAll Menu Entering");
            ModemsContainer.StartAll();
        }

        private void HandleStopAllCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Log.Info("StopAll Menu Entering");
            ModemsContainer.StopAll();
        }

        private void HandleCallDbCommandCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Log.Info("CallDb Menu Entering");
            CallDbWindow wnd = new CallDbWindow();
            wnd.Owner = this;
            // Shown modeless, so the main window stays usable; as an owned window it stays above
            // its owner and closes with it.
            wnd.Show();
        }

        private void MinimizeToTray()
        {
            // Hidden rather than minimized, so the window leaves the taskbar; restoring it depends
            // on Visibility being set back elsewhere.
            this.Visibility = System.Windows.Visibility.Hidden;
            (Application.Current as App).ShowBalloon("Приложение свернуто в трей", false);
            Log.Info("MainWindows hidden by Minimize");
        }
    }
}
