/*
 * Backs a modal settings dialog. The constructor copies the persisted application settings into
 * the controls, and the Save button checks the records folder, writes the controls back and
 * persists them. Most values go through Properties.Settings.Default, but the autorun flag exists
 * only as a value under the current user's Run registry key. The white and black phone lists are
 * edited in two in-memory collections: the radio group picks which one the shared list box shows,
 * and the add and remove buttons act on whichever one is shown. Reset changes only the controls,
 * so nothing is stored until Save is pressed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using FenbeLio.Internals;
using FenbeLio.Properties;
using FenbeLio.Tools;

namespace FenbeLio.Windows
{
	/// <summary>
	/// Окно с настройками программы.
	/// </summary>
	public sealed partial class SettingsWindow : Window
	{
		/// <summary>
		/// Коллекция для белого списка входящих.
		/// </summary>
		ObservableCollection<string> whiteList = new ObservableCollection<string>();
		/// <summary>
		/// Коллекция для чёрного списка входящих.
		/// </summary>
		ObservableCollection<string> blackList = new ObservableCollection<string>();

		/// <summary>
		/// Конструктор. Инициализриует компоненты и читает настройки из конфигурационного файла.
		/// </summary>
		public SettingsWindow()
		{
			// InitializeComponent has to run first, because every later step writes to named
			// controls that it creates.
			InitializeComponent();
			
			// Offers every CallWarning enum member as a choice, and does so before ReadSettings
			// assigns the combo boxes' SelectedItem values, which are members of that enum.
			CallWarnings = Enum.GetValues(typeof(CallWarning)).Cast<CallWarning>().ToList();
			// Making the window its own data context lets the XAML bind to CallWarnings.
			DataContext = this;
			
			// ReadSettings also replaces null stored phone lists with empty ones, which
			// SaveIncomingList depends on when it clears them, so it must run before any save.
			ReadSettings();
		}
		
		/// <summary>
		/// Параметр с доступными предупреждениями (Голосовое, Тоновое, Ничего)
		/// </summary>
		public static readonly DependencyProperty CallWarningsProperty =
			DependencyProperty.Register("CallWarnings", typeof(IEnumerable<CallWarning>), typeof(SettingsWindow));
		
		/// <summary>
		/// Свойство с доступными видами предупреждений (Голосовое, Тоновое, Ничего)
		/// для выбора.
		/// </summary>
		public IEnumerable<CallWarning> CallWarnings {
			get { return (IEnumerable<CallWarning>)GetValue(CallWarningsProperty); }
			private set { SetValue(CallWarningsProperty, value); }
		}
		
		/// <summary>
		/// Чтение настроек из конфигурационного файла.
		/// </summary>
		void ReadSettings()
		{
			FenbeLio.Properties.Settings settings = FenbeLio.Properties.Settings.Default;

			RecordsDirectoryTextBox.Text = settings.RecordsDirectory;
			NormalizeCheckBox.IsChecked = settings.Normalize;
			RecordDTMFToFileCheckBox.IsChecked = settings.RecordDTMFToFile;
			
			string productName = AssemblyInformation.GetProductName();
			// The autorun checkbox shows whether a Run registry value named after the product
			// exists, not a field of the settings file.
			AutoRunCheckBox.IsChecked = CheckRegisterInStartup(productName);
			MinimizeInTrayCheckBox.IsChecked = settings.MinimizeInTray;

			AutoRecordCheckBox.IsChecked = settings.AutoRecord;
			
			// LoadIncomingList fills whiteList and blackList, then LoadIncomingListRadioGroup
			// checks one radio button, and that button's Checked handler points the list box at
			// the matching collection.
			LoadIncomingList(settings);
			LoadIncomingListRadioGroup(settings);
			BlockingUnknownIncomings.IsChecked = settings.IsBlockUnknownIncomings;
			
			FullDetailsLogCheckBox.IsChecked = settings.FullDetailsLog;
			ModemsRecordsSubDirCheckBox.IsChecked = settings.ModemsRecordsSubDir;
			NoCSQLogCheckBox.IsChecked = settings.NoCSQLog;
			
			SMSIncomingPhoneCheckBox.IsChecked = settings.SMSIncomingPhone;
			SMSMissingCallCheckBox.IsChecked = settings.SMSMissingCall;
			OutgoingPhoneAddPlusCheckBox.IsChecked = settings.OutgoingPhoneAddPlus;
			
			IncomingCallWarningComboBox.SelectedItem = settings.IncomingCallWarning;
			OutgoingCallWarningComboBox.SelectedItem = settings.OutgoingCallWarning;
			
			RemoteUploadCheckBox.IsChecked = settings.RemoteUpload;
			RemoteAddressTextBox.Text = settings.RemoteAddress;
			RemotePortTextBox.Text = settings.RemotePort;

			Log.Info("Settings Read");
		}
		
		/// <summary>
		/// Сохранение настроек в конфигурационный файл.
		/// </summary>
		void SaveSettings()
		{
			FenbeLio.Properties.Settings settings = FenbeLio.Properties.Settings.Default;
			
			// The trimmed text is stored, while SaveButton_Click validated the untrimmed text
			// before calling this method.
			settings.RecordsDirectory = RecordsDirectoryTextBox.Text.Trim();
			settings.Normalize = NormalizeCheckBox.IsChecked.GetValueOrDefault();
			settings.RecordDTMFToFile = RecordDTMFToFileCheckBox.IsChecked.GetValueOrDefault();
			
			string productName = AssemblyInformation.GetProductName();
			string path = AssemblyInformation.GetLocation();
			bool isChecked = AutoRunCheckBox.IsChecked.GetValueOrDefault();
			// The registry is updated at once, separately from settings.Save below; when the box
			// is unchecked, the Run value is removed only if it is present.
			RegisterInStartup(productName, path, isChecked);
			
			settings.MinimizeInTray = MinimizeInTrayCheckBox.IsChecked.GetValueOrDefault();
			settings.AutoRecord = AutoRecordCheckBox.IsChecked.GetValueOrDefault();

			SaveIncomingList(settings);
			SaveIncomingListRadioGroup(settings);
			settings.IsBlockUnknownIncomings = BlockingUnknownIncomings.IsChecked.GetValueOrDefault();
			
			settings.FullDetailsLog = FullDetailsLogCheckBox.IsChecked.GetValueOrDefault();
			settings.ModemsRecordsSubDir = ModemsRecordsSubDirCheckBox.IsChecked.GetValueOrDefault();
			settings.NoCSQLog = NoCSQLogCheckBox.IsChecked.GetValueOrDefault();
			
			settings.SMSIncomingPhone = SMSIncomingPhoneCheckBox.IsChecked.GetValueOrDefault();
			settings.SMSMissingCall = SMSMissingCallCheckBox.IsChecked.GetValueOrDefault();
			settings.OutgoingPhoneAddPlus = OutgoingPhoneAddPlusCheckBox.IsChecked.GetValueOrDefault();
			
			// The selected items are CallWarning members from CallWarnings, so they are cast
			// straight back to the enum.
			settings.IncomingCallWarning = (CallWarning)IncomingCallWarningComboBox.SelectedItem;
			settings.OutgoingCallWarning = (CallWarning)OutgoingCallWarningComboBox.SelectedItem;
			
			settings.RemoteUpload = RemoteUploadCheckBox.IsChecked.GetValueOrDefault();
			settings.RemoteAddress = RemoteAddressTextBox.Text;
			settings.RemotePort = RemotePortTextBox.Text;
			
			// Save persists the assigned values; until this call the assignments above only change
			// the in-memory Settings.Default.
			settings.Save();
			
			Log.Info("Settings Saved");
			// The logged summary is read from Settings.Default after saving, except for the
			// autorun flag.
			Log.Info(SettingsToString());
		}
		
		/// <summary>
		/// Вывод настроек в строку - для вывода в лог.
		/// </summary>
		string SettingsToString()
		{
			StringBuilder sb = new StringBuilder();
			FenbeLio.Properties.Settings settings = FenbeLio.Properties.Settings.Default;

			sb.Append("[");
			// Autorun is taken from the checkbox because the settings object has no autorun field;
			// the registry write in SaveSettings has already applied it.
			sb.AppendFormat("ARUN:{0}, TRAY:{1}, AREC:{2}\n",
				AutoRunCheckBox.IsChecked, settings.MinimizeInTray, settings.AutoRecord);
			sb.AppendFormat("RDIR:{0}, RSUBDIR:{1}, NORM:{2}, IW:{3}, OW:{4}, RDTMF:{5}\n",
				settings.RecordsDirectory, settings.ModemsRecordsSubDir, settings.Normalize,
				settings.IncomingCallWarning, settings.OutgoingCallWarning, settings.RecordDTMFToFile);
			sb.AppendFormat("SMSINC:{0}, SMSMISS:{1}\n", settings.SMSIncomingPhone, settings.SMSMissingCall);
			sb.AppendFormat("FLOG:{0}, NOCSQLOG:{1}\n", settings.FullDetailsLog, settings.NoCSQLog);
			sb.AppendFormat("L:{0}, WL:{1}, BLOCKUNK:{2}",
				settings.IsBlockListEnabled, settings.IsWhiteListEnabled, settings.IsBlockUnknownIncomings);
			sb.AppendFormat("PLUS:{0}", settings.OutgoingPhoneAddPlus);
			sb.Append("]");

			return sb.ToString();
		}
		
		/// <summary>
		/// Регистрация приложения в автозапуск ОС при старте сеанса Windows.
		/// </summary>
		/// <param name="app">Имя приложения в регистре ОС.</param>
		/// <param name="path">Путь к исполняемому файлу приложения (полный)</param>
		/// <param name="isChecked">Регистрировать или отменить регистрацию.</param>
		private void RegisterInStartup(string app, string path, bool isChecked)
		{
			// Opens the current user's Run key for writing; each value there is named by the app
			// argument and holds the command line Windows starts at user logon.
			using(RegistryKey key = Registry.CurrentUser.OpenSubKey
			      ("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true)) {
				if (isChecked) {
					// The path is wrapped in quotes so that a path containing spaces, such as
					// C:\Apps\My Tool\tool.exe, is read as one command rather than split at the
					// space.
					key.SetValue(app, "\"" + path + "\"");
				} else {
					// DeleteValue with one argument throws when the value is missing, so the
					// existence check lets the user untick autorun when it was never registered.
					if (CheckRegisterInStartup(app)) {
						key.DeleteValue(app);
					}
				}
			}
		}
		
		/// <summary>
		/// Проверяет, зарегистрировано ли приложение в автозапуске.
		/// </summary>
		/// <param name="app">Имя приложения в регистре ОС.</param>
		/// <returns>Регистрировано или не регистрировано приложение.</returns>
		private bool CheckRegisterInStartup(string app)
		{
			bool result = false;
			using(RegistryKey key = Registry.CurrentUser.OpenSubKey
			      ("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true)) {
				// GetValue returns null when no value of that name exists, so any stored data
				// counts as registered.
				object obj = key.GetValue(app);
				result = (obj != null);
			}
			return result;
		}
		
		/// <summary>
		/// Кнопка для выбора папки для хранения записей разговоров.
		/// </summary>
		void ChooseRecordsDirectoryButton_Click(object sender, RoutedEventArgs e)
		{
			Log.Info("ChooseRecordsDirectoryButton_Click");
			
			// The current text box value sets the folder the dialog starts in.
			System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
			dlg.SelectedPath = RecordsDirectoryTextBox.Text;
			// GetIWin32Window from MyWpfExtensions makes this WPF window the owner, so the Windows
			// Forms dialog opens modally over it.
			System.Windows.Forms.DialogResult result = dlg.ShowDialog(this.GetIWin32Window());
			// If the user cancels, the text box keeps its previous path.
			if (result == System.Windows.Forms.DialogResult.OK) {
				RecordsDirectoryTextBox.Text = dlg.SelectedPath;
			}
		}
		
		/// <summary>
		/// Сброс настроек к заводским.
		/// </summary>
		void ResetButton_Click(object sender, RoutedEventArgs e)
		{
			Log.Info("ResetButton_Click");
			
			// The default button is No, and only an explicit Yes resets anything; No and Cancel
			// both leave the controls as they are.
			MessageBoxResult result = MessageBox.Show(
				"Все настройки будут установлены в первоначальное значение.\nВсё равно продолжить?",
				"Сброс настроек",
				MessageBoxButton.YesNoCancel,
				MessageBoxImage.Question,
			    MessageBoxResult.No);
			
			if (result == MessageBoxResult.Yes) {
				Log.Info("Settings Reseting");
				
				// Only the controls change; stored settings change only if the user then presses
				// Save. The records folder default comes from SettingsManager rather than from an
				// attribute.
				RecordsDirectoryTextBox.Text = SettingsManager.GetDefaultRecordsDir();
				NormalizeCheckBox.IsChecked = GetDefaultValueAttributeBool("Normalize");
				RecordDTMFToFileCheckBox.IsChecked = GetDefaultValueAttributeBool("RecordDTMFToFile");
				
				// Autorun goes back to off, so a later save deletes the Run value if it exists.
				AutoRunCheckBox.IsChecked = false;
				MinimizeInTrayCheckBox.IsChecked = GetDefaultValueAttributeBool("MinimizeInTray");
				AutoRecordCheckBox.IsChecked = GetDefaultValueAttributeBool("AutoRecord");
				
				// Checking NoListRadioButton runs its handler, which disables the list editing
				// controls; both collections are emptied, so a later save stores empty lists.
				NoListRadioButton.IsChecked = true;
				whiteList.Clear();
				blackList.Clear();
				BlockingUnknownIncomings.IsChecked = GetDefaultValueAttributeBool("IsBlockUnknownIncomings");
				
				FullDetailsLogCheckBox.IsChecked = GetDefaultValueAttributeBool("FullDetailsLog");
				ModemsRecordsSubDirCheckBox.IsChecked = GetDefaultValueAttributeBool("ModemsRecordsSubDir");
				NoCSQLogCheckBox.IsChecked = GetDefaultValueAttributeBool("NoCSQLog");

				SMSIncomingPhoneCheckBox.IsChecked = GetDefaultValueAttributeBool("SMSIncomingPhone");
				SMSMissingCallCheckBox.IsChecked = GetDefaultValueAttributeBool("SMSMissingCall");
				OutgoingPhoneAddPlusCheckBox.IsChecked = GetDefaultValueAttributeBool("OutgoingPhoneAddPlus");
				
				// The warning defaults are fixed here, Voice for incoming and Tone for outgoing,
				// instead of being read from setting attributes.
				IncomingCallWarningComboBox.SelectedItem = CallWarning.Voice;
				OutgoingCallWarningComboBox.SelectedItem = CallWarning.Tone;
				
				RemoteUploadCheckBox.IsChecked = false;
				RemoteAddressTextBox.Text = "";
				RemotePortTextBox.Text = "";
				
				Log.Info("Settings Reseted");
			}
		}
		
		/// <summary>
		/// Если в атрибуты настроек будут проставлены значения по-умолчанию, то этот макет
		/// позволяет получить эти значения.
		/// </summary>
		/// <param name="propertyName">Имя параметра в конфигурационном файле.</param>
		/// <returns>Значение по-умолчанию для указанного параметра.</returns>
		bool GetDefaultValueAttributeBool(string propertyName)
		{
			// Looks up the DefaultSettingValueAttribute on the Settings property with the given
			// name and converts its text to a bool.
			bool result = false;
			try {
				var type = typeof(FenbeLio.Properties.Settings);
				// Any failure, whether an unknown property name that yields null, a missing
				// attribute or text that cannot be parsed, lands in the empty catch and leaves
				// result false.
				var settingAttr = type.GetProperty(propertyName)
					.GetCustomAttributes(typeof(DefaultSettingValueAttribute), false)
						.Cast<DefaultSettingValueAttribute>().FirstOrDefault();
				// Convert.ToBoolean accepts "True" or "False" in any letter case, so attribute
				// text "True" gives true.
				result = Convert.ToBoolean(settingAttr.Value);
			} catch {
			}
			return result;
		}

		/// <summary>
		/// Кнопка сохранить все настройки.
		/// </summary>
		void SaveButton_Click(object sender, RoutedEventArgs e)
		{
			Log.Info("SaveButton_Click");
			
			// Only the records folder is validated; if it is invalid, nothing is saved and the
			// window stays open.
			if (!Stuff.IsPathValid(RecordsDirectoryTextBox.Text)) {
				MessageDialogs.Error("Некорректный путь в поле: 'Папка для хранения звукозаписей'");
			} else {
				SaveSettings();
				// Setting DialogResult closes a window shown with ShowDialog and returns true to
				// its caller.
				this.DialogResult = true;
			}
		}
		
		/// <summary>
		/// Загрузка настроек о статусе использования IncomingList'ов.
		/// </summary>
		void LoadIncomingListRadioGroup(FenbeLio.Properties.Settings settings)
		{
			// Two flags encode three modes. IsBlockListEnabled false means no list, whatever
			// IsWhiteListEnabled says. True with IsWhiteListEnabled true means the white list, and
			// true with false means the black list.
			if (!settings.IsBlockListEnabled) {
				NoListRadioButton.IsChecked = true;
			} else if (settings.IsWhiteListEnabled) {
				WhiteListRadioButton.IsChecked = true;
			} else {
				BlackListRadioButton.IsChecked = true;
			}
		}
		
		/// <summary>
		/// Сохранение настроек о статусе использования IncomingList'ов.
		/// </summary>
		void SaveIncomingListRadioGroup(FenbeLio.Properties.Settings settings)
		{
			if (WhiteListRadioButton.IsChecked.GetValueOrDefault()) {
				settings.IsBlockListEnabled = true;
				settings.IsWhiteListEnabled = true;
			} else if (BlackListRadioButton.IsChecked.GetValueOrDefault()) {
				settings.IsBlockListEnabled = true;
				settings.IsWhiteListEnabled = false;
			} else {
				// In no-list mode IsWhiteListEnabled keeps its previous value, which the load
				// ignores because IsBlockListEnabled is false.
				settings.IsBlockListEnabled = false;
			}
		}
		
		/// <summary>
		/// Загрузка настроек о содержимом IncomingList'ов.
		/// </summary>
		void LoadIncomingList(FenbeLio.Properties.Settings settings)
		{
			// Null stored lists are replaced on the Settings object itself, so SaveIncomingList
			// can clear them without a null check.
			if (settings.WhiteList == null) {
				settings.WhiteList = new System.Collections.Specialized.StringCollection();
			}
			if (settings.BlackList == null) {
				settings.BlackList = new System.Collections.Specialized.StringCollection();
			}
			
			foreach (string phone in settings.WhiteList) {
				whiteList.Add(phone);
			}
			foreach (string phone in settings.BlackList) {
				blackList.Add(phone);
			}
			
			Log.Info("IncomingList Loaded");
		}
		
		/// <summary>
		/// Сохранение настроек о содержимом IncomingList'ов.
		/// </summary>
		void SaveIncomingList(FenbeLio.Properties.Settings settings)
		{
			// The stored lists are rebuilt from the in-memory collections, and both are saved
			// whichever mode is selected, so the inactive list is kept.
			settings.WhiteList.Clear();
			settings.BlackList.Clear();
			
			foreach (string phone in whiteList) {
				settings.WhiteList.Add(phone);
			}
			foreach (string phone in blackList) {
				settings.BlackList.Add(phone);
			}
			
			Log.Info("IncomingList Saved");
		}
		
		/// <summary>
		/// Выбор режима работы IncomingList'ов - Нет.
		/// </summary>
		void NoListRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			// Clearing ItemsSource empties the list box, but the collections keep their contents
			// and reappear when a list mode is checked again.
			PhonesListBox.IsEnabled = false;
			IncomingPhoneTextBox.IsEnabled = false;
			AddPhoneToListButton.IsEnabled = false;
			RemovePhoneFromListButton.IsEnabled = false;
			
			PhonesListBox.ItemsSource = null;
		}
		
		/// <summary>
		/// Выбор режима работы IncomingList'ов - WhiteList.
		/// </summary>
		void WhiteListRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			PhonesListBox.IsEnabled = true;
			IncomingPhoneTextBox.IsEnabled = true;
			AddPhoneToListButton.IsEnabled = true;
			RemovePhoneFromListButton.IsEnabled = true;
			
			// Binding the ObservableCollection itself makes the add and remove handlers' changes
			// show in the list box at once.
			PhonesListBox.ItemsSource = whiteList;
		}
		
		/// <summary>
		/// Выбор режима работы IncomingList'ов - BlackList.
		/// </summary>
		void BlackListRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			PhonesListBox.IsEnabled = true;
			IncomingPhoneTextBox.IsEnabled = true;
			AddPhoneToListButton.IsEnabled = true;
			RemovePhoneFromListButton.IsEnabled = true;
			
			PhonesListBox.ItemsSource = blackList;
		}
		
		/// <summary>
		/// Выбор записи в списке PhonesListBox.
		/// В зависимости от режима работы IncomingList'ов, либо список пустой,
		/// либо записи взяты из whitelist или blacklist.
		/// </summary>
		void PhonesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// When the selection is cleared, SelectedItem is null and the text box is emptied.
			string phone = PhonesListBox.SelectedItem as string;
			IncomingPhoneTextBox.Text = phone;
		}
		
		/// <summary>
		/// Добавление phoneNumber в белый или чёрный список.
		/// В зависимости от режима работы IncomingList'ов.
		/// </summary>
		void AddPhoneToListButton_Click(object sender, RoutedEventArgs e)
		{
			Log.Info("AddPhoneToListButton_Click");
			
			string phone = IncomingPhoneTextBox.Text.Trim();
			// Blank input is ignored silently. The duplicate check that follows searches only
			// PhonesListBox.Items, the list now shown, so one number can be in both the white and
			// black lists.
			if (string.IsNullOrEmpty(phone)) {
				return; //ничего
			} else if (PhonesListBox.Items.Contains(phone)) {
				//уже есть
				MessageDialogs.Information("Номер уже добавлен.");
			} else {
				((PhonesListBox.ItemsSource as ObservableCollection<string>)).Add(phone);
				// The text box is cleared only after a successful add, so a rejected duplicate
				// stays there for editing.
				IncomingPhoneTextBox.Clear();
			}
		}
		
		/// <summary>
		/// Удаление phoneNumber из белого или чёрного списка.
		/// В зависимости от режима работы IncomingList'ов.
		/// </summary>
		void RemovePhoneFromListButton_Click(object sender, RoutedEventArgs e)
		{
			Log.Info("RemovePhoneFromListButton_Click");
			
			// Removal acts on the selected entry, not on the text box contents, which may have
			// been edited since the selection was made.
			string phone = PhonesListBox.SelectedItem as string;
			if (phone != null) {
				((PhonesListBox.ItemsSource as ObservableCollection<string>)).Remove(phone);
			}
		}
	}
}
