/*
 * Shows one modem in a WPF card and drives it through a ConcurentManager that the control creates
 * for itself and subscribes to. The manager's events can arrive off the UI thread, so each handler
 * re-posts its work to the control's Dispatcher before touching any element. The updater methods
 * then read the manager's ModemStatus, IsWatching, IsSIMInserted and IsActivated to set the status
 * bar, signal, operator and buttons. The record, settings and close commands call back into the
 * manager, into SettingsManager or into the parent ModemsLayout. After a start or stop request the
 * record button stays disabled until the manager reports that watching started or stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using FenbeLio.Model;
using FenbeLio.Model.Settings;
using FenbeLio.Tools;
using Ellipse = System.Windows.Shapes.Ellipse;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;

namespace FenbeLio.View
{
	/// <summary>
	/// Interaction logic for ModemControl.xaml
	/// </summary>
	public partial class ModemControl : UserControl
	{
		#region Fields
		ModemSettings modem;
		ModemsLayout parentLayout;
		private ConcurentManager manager;
		int index;
		/// <summary>
		/// Last status applied to the UI, so a repeated notification of the same status does not
		/// log again, re-show a balloon or re-trigger auto record.
		/// </summary>
		ModemStatus? currentModemStatus;
		#endregion


		#region Ctors

		public ModemControl()
		{
			InitializeComponent();
		}

		public ModemControl(ModemsLayout parentLayout, ModemSettings modem, int index)
			: this()
		{
			this.parentLayout = parentLayout;
			this.modem = modem;
			this.index = index;

			// The manager gets this control and the index, and the same index is used as the log
			// prefix.
			this.manager = new ConcurentManager(this, index);

			UpdateHeader();

			// Handlers are attached only after the header is set, and UpdateUI then sets the
			// initial button state from the manager.
			this.manager.OnModemStatusChanged += new Action<ModemStatus?>(manager_OnModemStatusChanged);
			this.manager.OnSignalLevelChanged += new Action<int?>(manager_OnSignalLevelChanged);
			this.manager.OnWatchingStarted += new Action(manager_OnWatchingStarted);
			this.manager.OnWatchingStopped += new Action(manager_OnWatchingStopped);
			this.manager.OnWatchingMessageSent += new Action<string>(manager_OnWatchingMessageSent);

			UpdateUI();
		}

		public void SetIndex(int index)
		{
			this.index = index;
			// Keeps the manager's index equal to the control's, because the parent renumbers
			// controls after a deletion.
			this.manager.SetIndex(index);
		}

		public void Close()
		{
			manager.Close();
			LogInfo("Closed");
		}

		#endregion


		#region Public

		public void UpdateModemSettings()
		{
			// Pushes the current ports and local phone from the shared ModemSettings object to the
			// manager.
			manager.SetModem(modem.CommandPort, modem.AudioPort);
			manager.SetLocalAbonentPhone(modem.LocalAbonentPhone);
		}

		public void UpdateModemCommonSettings()
		{
		}

		public void UpdateActivation()
		{
			manager.UpdateActivation();

			UpdateUIActivation();
		}

		public ModemsLayout ParentLayout
		{
			get { return parentLayout; }
		}

		public ModemSettings Modem { get { return modem; } }

		public void SetCanClose(bool canDelete)
		{
			CloseButton.IsEnabled = canDelete;
		}

		#endregion


		#region Commands

		internal void RequestRecord()
		{
			// HandleRecordCommand toggles on IsWatching, so each request first checks that the
			// modem is connected and in the opposite state; otherwise it would do the reverse of
			// what was asked.
			if (manager.ModemStatus == ModemStatus.Connected)
			{
				if (!manager.IsWatching)
				{
					HandleRecordCommand(null, null);
				}
			}
		}

		internal void RequestStop()
		{
			if (manager.ModemStatus == ModemStatus.Connected)
			{
				if (manager.IsWatching)
				{
					HandleRecordCommand(null, null);
				}
			}
		}

		/// <summary>
		/// Toggles watching and ignores its arguments, which is why the Request methods and auto
		/// record pass nulls.
		/// </summary>
		private void HandleRecordCommand(object sender, ExecutedRoutedEventArgs e)
		{
			if (!manager.IsWatching)
			{
				LogInfo("RecordCommand");

				// проверка на активированность -> показ предупреждения
				if (!manager.IsActivated.GetValueOrDefault())
				{
					if (MessageBox.Show("Используемый модем не активирован.\n\nПрограмма будет работать в демо режиме с ограничением:                      \n - максимальная длительность записываемого разговора: 12 секунд.\n\nВсё равно продолжить?",
							"Предупреждение!",
							MessageBoxButton.OKCancel,
							MessageBoxImage.Warning
						) == MessageBoxResult.OK)
					{
						LogInfo("Demo mode");
					}
					else
					{
						return;
					}
				}

				manager.StartWatching();
			}
			else
			{
				LogInfo("StopRecordCommand");
				manager.StopWatching();
			}
			// временно делаем кнопку неактивной
			RecordButton.IsEnabled = false;
		}

		private void HandleSettingsCommand(object sender, ExecutedRoutedEventArgs e)
		{
			LogInfo("SettingsCommand");

			Debug.WriteLine("Null");
			Stopwatch sw = Stopwatch.StartNew();

			// The modem is reset before the dialog opens, and the time this takes is written to
			// debug output.
			manager.ResetModem();

			sw.Stop();
			Debug.WriteLine("Null time: " + sw.ElapsedMilliseconds + " ms");

			var sWindow = new Windows.ModemSettingsWindow
			{
				Owner = Application.Current.MainWindow,
			};

			sWindow.SetModem(modem);

			if (sWindow.ShowDialog().GetValueOrDefault())
			{
				// Init copies the edited values into the same ModemSettings instance held by the
				// settings list, so saving persists them.
				modem.Init(sWindow.GetModem());
				SettingsManager.Save();

				UpdateHeader();
			}

			// Runs even when the dialog is cancelled, which hands the ports back to the manager
			// after the reset above.
			UpdateModemSettings();
		}

		private void HandleCloseCommand(object sender, ExecutedRoutedEventArgs e)
		{
			LogInfo("CloseCommand");

			// No is the default result, and only Yes deletes; No and Cancel leave the modem in
			// place.
			if (MessageBox.Show("Модем и все его настройки будут удалены.\nВсё равно продолжить?",
					"Удаление модема",
					MessageBoxButton.YesNoCancel,
					MessageBoxImage.Question,
					MessageBoxResult.No
				) == MessageBoxResult.Yes)
			{
				DeleteModem();
			}
		}

		#endregion


		#region Events

		private void manager_OnModemStatusChanged(ModemStatus? modemStatus)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				// A null status skips the switch but still refreshes the activation and operator
				// displays below.
				if (modemStatus != null)
				{
					if (currentModemStatus != modemStatus)
					{
						currentModemStatus = modemStatus;

						switch ((ModemStatus)modemStatus)
						{
							case ModemStatus.Connected:
								LogInfo("Connected");

								ModemStatusStatusBarTextBlock.Text = "Модем подключен";
								ModemStatusStatusBarEllipse.Fill = Resources["GreenRadialGradientBrush"] as RadialGradientBrush;

								// Recording is allowed only when a SIM is known to be inserted; a
								// null IsSIMInserted counts as none.
								RecordButton.IsEnabled = manager.IsSIMInserted.GetValueOrDefault();

								// With auto record on, a newly connected modem starts watching at
								// once. A balloon appears only while the main window is hidden.
								if (Properties.Settings.Default.AutoRecord)
								{
									if (RecordButton.IsEnabled)
									{
										LogInfo("Auto record started");

										if (Application.Current.MainWindow.Visibility == System.Windows.Visibility.Hidden)
										{
											(Application.Current as App).ShowBalloon(modem.Name + ": запись началась", false);
										}
										
										HandleRecordCommand(null, null);
									}
								}
								break;
							case ModemStatus.Disconnected:
								LogInfo("Disconnected");

								ModemStatusStatusBarTextBlock.Text = "Модем не подключен";
								ModemStatusStatusBarEllipse.Fill = Resources["RedRadialGradientBrush"] as RadialGradientBrush;

								RecordButton.IsEnabled = false;

								(Application.Current as App).ShowBalloon(modem.Name + ": не подключен", true);
								break;
							case ModemStatus.Undefined:
								LogInfo("Undefined");

								ModemStatusStatusBarTextBlock.Text = "Модем не настроен";
								ModemStatusStatusBarEllipse.Fill = Resources["OrangeRadialGradientBrush"] as RadialGradientBrush;

								RecordButton.IsEnabled = false;
								break;
						}
					}
				}

				UpdateUIActivation();
				UpdateUIMobileOperator();
			}));
		}

		void manager_OnSignalLevelChanged(int? level)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				// Signal is shown only when there is a level and a SIM; otherwise the text is
				// cleared.
				if (level != null && manager.IsSIMInserted.GetValueOrDefault())
				{
					SignalLevelTextBlock.Text = "📶 " + ConcurentModem.FromLevelToPercent(level.Value);
				}
				else
				{
					SignalLevelTextBlock.Text = "";
				}
			}));
		}

		private void manager_OnWatchingStarted()
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				UpdateUI();
			}));
		}

		private void manager_OnWatchingStopped()
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				UpdateUI();
			}));
		}

		private void manager_OnWatchingMessageSent(string message)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				StatusTextBlock.Text = message;
			}));
		}

		private void UpdateUIActivation()
		{
			// Three states: null clears the text and makes the dot transparent, true shows green
			// and false shows orange.
			if (manager.IsActivated == null)
			{
				ActivationStatusStatusBarTextBlock.Text = "";
				ActivationStatusStatusBarEllipse.Fill = Brushes.Transparent;
			}
			else
			{
				if (manager.IsActivated.Value)
				{
					ActivationStatusStatusBarTextBlock.Text = "Модем активирован";
					ActivationStatusStatusBarEllipse.Fill = Resources["GreenRadialGradientBrush"] as RadialGradientBrush;
				}
				else
				{
					ActivationStatusStatusBarTextBlock.Text = "Модем не активирован";
					ActivationStatusStatusBarEllipse.Fill = Resources["OrangeRadialGradientBrush"] as RadialGradientBrush;
				}
			}
		}

		private void UpdateUIMobileOperator()
		{
			string mobileOperator = "";

			NoSIMTextBlock.Visibility = System.Windows.Visibility.Hidden;

			// The operator name appears only when the modem is connected and has a SIM. The no-SIM
			// notice needs IsSIMInserted to be explicitly false, so null hides both.
			if (manager.ModemStatus == ModemStatus.Connected)
			{
				if (manager.IsSIMInserted != null)
				{
					if (manager.IsSIMInserted.Value)
					{
						mobileOperator = manager.MobileOperator;
					}
					else
					{
						NoSIMTextBlock.Visibility = System.Windows.Visibility.Visible;
					}
				}
			}
			MobileOperatorTextBlock.Text = mobileOperator;
			MobileOperatorShadowTextBlock.Text = mobileOperator;

			// Must run after the text is set, because the color is chosen from the text itself.
			ColorMobileOperator();
		}

		private void ColorMobileOperator()
		{
			// Exact operator strings map to fixed RGB brushes, and one operator has two spellings.
			// Empty or unknown names fall back to black. Only the front text block is recolored,
			// not the shadow.
			switch (MobileOperatorTextBlock.Text)
			{
				case "MTS RUS":
				case "MTS-RUS":
					MobileOperatorTextBlock.Foreground = new SolidColorBrush(
						Color.FromRgb(236, 29, 35));
					break;
				case "Beeline":
					MobileOperatorTextBlock.Foreground = new SolidColorBrush(
						Color.FromRgb(247, 167, 0));
					break;
				case "MegaFon":
					MobileOperatorTextBlock.Foreground = new SolidColorBrush(
						Color.FromRgb(0, 153, 91));
					break;
				case "TELE2":
					MobileOperatorTextBlock.Foreground = new SolidColorBrush(
						Color.FromRgb(0, 124, 192));
					break;
				default:
					MobileOperatorTextBlock.Foreground = Brushes.Black;
					break;
			}
		}

		private void UpdateUI()
		{
			if (manager.IsWatching)
			{
				RecordButton.IsEnabled = true;
				StatusTextBlock.Text = "Наблюдение";
				RecordButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,../Images/ModemControl/stop.png"));
				RecordButton.ToolTip = "Стоп";
				// Settings and delete stay disabled while watching, so the modem cannot be
				// reconfigured or removed during a recording.
				SettingsButton.IsEnabled = false;
				CloseButton.IsEnabled = false;
			}
			else
			{
				RecordButton.IsEnabled = manager.ModemStatus == ModemStatus.Connected &&
										 manager.IsSIMInserted.GetValueOrDefault();
				StatusTextBlock.Text = "Отключено";
				RecordButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,../Images/ModemControl/record2.png"));
				RecordButton.ToolTip = "Запись";
				SettingsButton.IsEnabled = true;
				// With the parameterless constructor there is no parent, and the close button
				// keeps its current state.
				if (ParentLayout != null)
				{
					CloseButton.IsEnabled = ParentLayout.CanDelete(this);
				}
			}
		}

		void UpdateHeader()
		{
			var name = modem.Name;

			// Names longer than 40 characters are cut. A 50-character name becomes its first 40
			// characters plus "...", which is 43 in all.
			if (name.Length > 40)
			{
				name = name.Substring(0, 40) + "...";
			}
			MainGroupBox.Header = name;
		}

		void DeleteModem()
		{
			if (ParentLayout != null)
			{
				ParentLayout.DeleteModem(this);
			}
		}

		void LogInfo(string message)
		{
			// With index 2 and "Closed", this logs "[ModemControl#2] -> Closed".
			Log.Info("[ModemControl#" + index + "] -> " + message);
		}

		public string GetModemName()
		{
			return modem.Name;
		}

		#endregion
	}
}
