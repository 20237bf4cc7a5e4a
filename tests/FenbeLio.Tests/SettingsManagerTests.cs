/*
 * Writes the shared default settings the way an earlier version kept a single modem, with its
 * ports, phone and codec at top level. It then runs the upgrade and the check, and expects that
 * modem to appear as the first entry of the modem list. Adding and deleting modems are checked
 * after reloading, so those calls must persist the list.
 */
using System.Linq;
using FenbeLio.Model;
using FenbeLio.Model.Settings;
using FenbeLio.Properties;
using FenbeLio.Tools;
using Xunit;

namespace FenbeLio.Tests
{
    public class SettingsManagerTests
    {
        [Fact]
        public void FirstStartMovesTheOldModemIntoTheSavedList()
        {
            Settings settings = Settings.Default;
            settings.CommandPort = "COM5";
            settings.AudioPort = "COM6";
            settings.LocalAbonentPhone = "+79120000001";
            settings.Codec = Codec.U_Law;
            // An empty folder is expected to be replaced by the default records directory during
            // the check.
            settings.RecordsDirectory = "";
            // As an earlier version left them: Upgrade reloads the settings from the file.
            settings.Save();

            // The upgrade runs first, so the check sees the values reloaded from the saved file.
            SettingsManager.UpgradeSettings();
            SettingsManager.CheckSettings();

            Assert.False(settings.UpgradeRequired);
            Assert.Equal(1, SettingsManager.GetModemsCount());
            ModemSettings modem = SettingsManager.GetModem(0);
            Assert.Equal("Модем 1", modem.Name);
            Assert.Equal("COM5", modem.CommandPort);
            Assert.Equal("COM6", modem.AudioPort);
            Assert.Equal("+79120000001", modem.LocalAbonentPhone);
            Assert.Equal(Codec.U_Law, modem.Codec);
            Assert.Equal(SettingsManager.GetDefaultRecordsDir(), settings.RecordsDirectory);

            SettingsManager.AddModem(new ModemSettings { Name = "Модем 2", CommandPort = "COM7" });
            // Reload drops in-memory values, so the asserted names prove that AddModem saved the
            // list.
            settings.Reload();
            Assert.Equal(new[] { "Модем 1", "Модем 2" }, settings.Modems.Select(m => m.Name));
            Assert.Equal("COM7", SettingsManager.GetModem(1).CommandPort);

            // Deleting is passed the modem returned by GetModem, and afterwards only the second
            // modem remains.
            SettingsManager.DeleteModem(SettingsManager.GetModem(0));
            settings.Reload();
            Assert.Equal(new[] { "Модем 2" }, settings.Modems.Select(m => m.Name));
        }
    }
}
