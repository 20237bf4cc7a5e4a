/*
 * Edits one modem's settings: the port combo boxes are filled from the serial ports the system
 * reports, and a second combo lists the USB modems that ModemsFinder detects. Picking a detected
 * modem copies its ports and codec into the setting combos, and changing those combos looks for a
 * detected modem that matches all three values and selects it. The flag
 * isComboBoxSelectionChangedDisabled stops the two directions from triggering each other while
 * values are set in code. Buttons open the command port briefly to test it, read the IMEI, detect
 * the local number or place a call. The caller reads the result through GetModem after Save sets
 * DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

using FenbeLio.Model;
using FenbeLio.Model.Settings;
using FenbeLio.Tools;

namespace FenbeLio.Windows
{
    /// <summary>
    /// Interaction logic for ModemSettingsWindow.xaml
    /// </summary>
    public sealed partial class ModemSettingsWindow : Window
    {
        public ModemSettingsWindow()
        {
            InitializeComponent();

            // The codec list is every value of the Codec enum, so the combo items and the Codec
            // values stored in ModemSettings are the same boxed enum values.
            CodecComboBox.ItemsSource = Enum.GetValues(typeof(Codec));
            UpdateComboBoxesItems();
        }

        /// <summary>
        /// Used to pre-fill the window before it is shown; the matching detected modem is chosen
        /// only once all fields are set, not after each assignment.
        /// </summary>
        public void SetModem(ModemSettings modem)
        {
            ModemTitleTextBox.Text = modem.Name;
            isComboBoxSelectionChangedDisabled = true;
            CommandPortComboBox.Text = modem.CommandPort;
            AudioPortComboBox.Text = modem.AudioPort;
            CodecComboBox.SelectedItem = modem.Codec;
            isComboBoxSelectionChangedDisabled = false;
            LocalAbonentPhoneTextBox.Text = modem.LocalAbonentPhone;

            UpdateSelectedModem();
        }

        /// <summary>
        /// A codec must be selected, because the cast unboxes SelectedItem and cannot produce a
        /// Codec from null. All text fields are trimmed, so " COM3 " is returned as "COM3".
        /// </summary>
        public ModemSettings GetModem()
        {
            ModemSettings modem = new ModemSettings();
            modem.Name = ModemTitleTextBox.Text.Trim();
            modem.CommandPort = CommandPortComboBox.Text.Trim();
            modem.AudioPort = AudioPortComboBox.Text.Trim();
            modem.LocalAbonentPhone = LocalAbonentPhoneTextBox.Text.Trim();
            modem.Codec = (Codec)CodecComboBox.SelectedItem;

            return modem;
        }

        /// <summary>
        /// Checks run in this order and stop at the first failure: command port, audio port, equal
        /// ports, phone number. The codec is not checked here.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(CommandPortComboBox.Text))
            {
                MessageDialogs.Error("Не задан командный порт модема");
                return;
            }
            if (string.IsNullOrWhiteSpace(AudioPortComboBox.Text))
            {
                MessageDialogs.Error("Не задан аудио-порт модема");
                return;
            }

            string commandPort = CommandPortComboBox.Text.Trim();
            string audioPort = AudioPortComboBox.Text.Trim();
            // Compared after trimming and case-sensitively, so "COM3" and " COM3" are rejected as
            // equal, while "com3" and "COM3" pass.
            if (commandPort == audioPort)
            {
                MessageDialogs.Error("Порты не могут совпадать");
                return;
            }

            if (string.IsNullOrWhiteSpace(LocalAbonentPhoneTextBox.Text))
            {
                MessageDialogs.Error("Не задан телефонный номер локального абонента");
                return;
            }

            // The log records the untrimmed text of the controls, while GetModem returns trimmed
            // values.
            Log.Info("Modem saving: " + String.Format("[NAME:{0}, CPORT:{1}, APORT:{2}, LAPHONE:{3}, CODEC:{4}]",
                                                        ModemTitleTextBox.Text, CommandPortComboBox.Text, 
                                                        AudioPortComboBox.Text, LocalAbonentPhoneTextBox.Text, CodecComboBox.Text));
            // Setting DialogResult closes the dialog and makes ShowDialog return true to the
            // caller.
            DialogResult = true;
        }

        private void ModemComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.Info("ModemComboBox_SelectionChanged: "+ModemComboBox.SelectedIndex);
            USBModem modem = ModemComboBox.SelectedItem as USBModem;
            // The cast returns null when the selection is cleared, for example by
            // UpdateSelectedModem resetting it first, and in that case the setting combos are left
            // as they are.
            if (modem != null)
            {
                // Without the flag, each assignment below would fire
                // SettingsComboBox_SelectionChanged, and UpdateSelectedModem would reset the modem
                // selection being applied.
                isComboBoxSelectionChangedDisabled = true;
                CommandPortComboBox.SelectedValue = modem.CommandPort;
                AudioPortComboBox.SelectedValue = modem.AudioPort;
                CodecComboBox.SelectedValue = modem.Codec;
                isComboBoxSelectionChangedDisabled = false;
            }
        }

        /// <summary>
        /// While true, SettingsComboBox_SelectionChanged skips matching. Every code path sets it
        /// and clears it again around its assignments.
        /// </summary>
        bool isComboBoxSelectionChangedDisabled = false;
        private void SettingsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isComboBoxSelectionChangedDisabled)
            {
                UpdateSelectedModem();
            }
        }

        private void UpdateModemsButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("UpdateModemsButton_Click");
            // Items.Clear in UpdateComboBoxesItems drops the current selection, so the chosen
            // ports are saved first and selected again after the lists are rebuilt; a port that
            // has disappeared stays unselected.
            CommandPortTemp = CommandPortComboBox.SelectedValue as string;
            AudioPortTemp = AudioPortComboBox.SelectedValue as string;

            UpdateComboBoxesItems();

            isComboBoxSelectionChangedDisabled = true;
            CommandPortComboBox.SelectedValue = CommandPortTemp;
            AudioPortComboBox.SelectedValue = AudioPortTemp;
            isComboBoxSelectionChangedDisabled = false;

            UpdateSelectedModem();
        }

        private void TestModemButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("TestModemButton_Click");
            string commandPort = GetCommandPortAndCheck();
            if (commandPort != null)
            {
                SimpleModem modem = null;
                bool opened = false;
                try
                {
                    // Success means only that Open returned true. An exception from the
                    // constructor or from Open is swallowed and counts as failure.
                    modem = new SimpleModem(commandPort);
                    opened = modem.Open();
                }
                catch
                {
                }
                finally
                {
                    // The port is closed in every case before any message box appears, so the test
                    // does not keep it open.
                    if (modem != null)
                    {
                        modem.Close();
                    }
                }

                if (opened)
                {                   
                    MessageDialogs.Information("Тест успешно пройден!");
                    Log.Info("Test completed!");
                }
                else
                {
                    MessageDialogs.Error("Тест не пройден");
                    Log.Warn("Test failed");
                }
            }
        }

        private void GetModemIMEIButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("GetModemIMEIButton_Click");
            string commandPort = GetCommandPortAndCheck();
            if (commandPort != null)
            {
                SimpleModem modem = null;
                string imei = null;
                bool opened = false;
                try
                {
                    modem = new SimpleModem(commandPort);
                    opened = modem.Open();
                    if (opened)
                    {
                        // imei stays null if GetIMEI returns null or throws, and both cases give
                        // the same "can't get IMEI" message below.
                        imei = modem.GetIMEI();
                    }
                }
                catch
                {
                   
                }
                finally
                {
                    if (modem != null)
                    {
                        modem.Close();
                    }
                }

                if (!opened)
                {
                    MessageDialogs.Error("Не удалось получить доступ к модему");
                    Log.Warn("Can't open modem");
                }
                else if (imei == null)
                {
                    MessageDialogs.Error("Не удалось получить IMEI модема");
                    Log.Warn("Can't get IMEI modem");
                }
                else
                {
                    Log.Info("IMEI: "+imei);
                    InfoWindow wnd = new InfoWindow();
                    wnd.Owner = this;
                    wnd.SetInfo(imei);
                    wnd.ShowDialog();
                }
            }
        }

        private void PhoneDetermButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("PhoneDetermButton_Click");
            string commandPort = GetCommandPortAndCheck();
            if (commandPort != null)
            {
                PhoneDetermWindow wnd = new PhoneDetermWindow();
                wnd.Owner = this;
                // The dialog opens the port itself, so it is shown only if that succeeds; an
                // accepted dialog copies the detected number into the phone box.
                if (!wnd.SetCommandPort(commandPort))
                {
                    MessageDialogs.Error("Не удалось получить доступ к модему");
                    return;
                }

                if (wnd.ShowDialog() == true)
                {
                    LocalAbonentPhoneTextBox.Text = wnd.Phone;
                }
            }
        }

        private void CallButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("CallButton_Click");
            string commandPort = GetCommandPortAndCheck();
            if (commandPort != null)
            {
                string phone = GetPhoneAndCheck();
                if (phone != null)
                {
                    CallWindow wnd = new CallWindow();
                    wnd.Owner = this;
                    // Both steps must succeed before the call window is shown; either failure
                    // returns with only an error message.
                    if (!wnd.SetCommandPort(commandPort))
                    {
                        MessageDialogs.Error("Не удалось получить доступ к модему");
                        return;
                    }
                    if (!wnd.Call(phone))
                    {
                        MessageDialogs.Error("Ошибка набора номера");
                        return;
                    }
                    wnd.ShowDialog();
                }
            }
        }

        // Private
        private void UpdateComboBoxesItems()
        {
            // Runs in the constructor and on refresh. The detected-modem list and the serial port
            // list come from separate sources, so a port can appear in the port combos without
            // belonging to any detected modem.
            List<USBModem> modems = ModemsFinder.FindModems();
            Log.Info("Found modems: "+modems.Count);
            foreach (USBModem modem in modems)
            {
                Log.Info(modem.GetInfo());
            }
            // The List itself becomes ItemsSource, which UpdateSelectedModem relies on when it
            // casts ItemsSource back to List<USBModem>.
            ModemComboBox.ItemsSource = modems;

            CommandPortComboBox.Items.Clear();
            AudioPortComboBox.Items.Clear();
            
            string[] ports = SerialPort.GetPortNames();
            foreach (string item in ports)
            {
                // Both port combos get the same names, one list per combo, so each keeps its own
                // selection.
                CommandPortComboBox.Items.Add(item);
                AudioPortComboBox.Items.Add(item);
            }
        }

        private void UpdateSelectedModem()
        {
            // The selection is cleared first, so if no detected modem matches, none stays
            // selected.
            ModemComboBox.SelectedItem = null;

            List<USBModem> modemsList = ModemComboBox.ItemsSource as List<USBModem>;
            if (modemsList == null)
            {
                return;
            }

            // SelectedValue, not Text, is used, so a port typed by hand that is not in the list
            // never matches a modem.
            if (CommandPortComboBox.SelectedValue == null || 
                AudioPortComboBox.SelectedValue == null ||
                CodecComboBox.SelectedValue == null)
            {
                return;
            }

            string commandPort = CommandPortComboBox.SelectedValue.ToString();
            string audioPort = AudioPortComboBox.SelectedValue.ToString();
            Codec codec = (Codec)CodecComboBox.SelectedValue;

            foreach (USBModem modem in modemsList)
            {
                // The first modem whose command port, audio port and codec all equal the
                // selections is chosen. For example, COM5, COM6 and a codec pick a detected modem
                // with exactly those three values and skip one on COM5 and COM7.
                if (modem.CommandPort == commandPort &&
                    modem.AudioPort == audioPort &&
                    modem.Codec == codec)
                {
                    ModemComboBox.SelectedItem = modem;
                    break;
                }
            }
        }
       
        private string GetCommandPortAndCheck()
        {
            // Unlike the matching logic, this reads Text, so a typed port name that is not in the
            // list is accepted.
            string commandPort = CommandPortComboBox.Text;
            if (string.IsNullOrWhiteSpace(commandPort))
            {
                MessageDialogs.Error("Не задан командный порт модема");
                return null;
            }
            commandPort = commandPort.Trim();
            return commandPort;
        }

        private string GetPhoneAndCheck()
        {
            string phone = LocalAbonentPhoneTextBox.Text;
            if (string.IsNullOrWhiteSpace(phone))
            {
                MessageDialogs.Error("Не задан телефонный номер локального абонента");
                return null;
            }
            phone = phone.Trim();
            return phone;
        }

        /// <summary>
        /// These fields hold values only during UpdateModemsButton_Click, across the rebuild of the
        /// lists.
        /// </summary>
        private string CommandPortTemp;
        private string AudioPortTemp;
    }
}
