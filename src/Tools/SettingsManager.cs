/*
 * Gives the rest of the program access to the saved application settings and moves them forward
 * from an earlier version. Reads go straight to the shared settings object. Modem changes are
 * written at once through Save, while window position and records folder stay in memory until the
 * next save.
 */
using System;
using System.Linq;
using FenbeLio.Properties;
using FenbeLio.Model.Settings;
using System.IO;

namespace FenbeLio.Tools
{
	internal static class SettingsManager
	{
		static Settings settings = Properties.Settings.Default;

		#region Public Methods
		public static void UpgradeSettings()
		{
			// Once the upgrade has run, the flag is cleared and saved, so later calls skip this
			// block.
			if (settings.UpgradeRequired)
			{
				settings.Upgrade();

				settings.UpgradeRequired = false;
				// When the earlier settings had no modem list, the old single-modem values become
				// the first entry of a new list.
				if (settings.Modems == null)
				{
					ModemListSettings modems = new ModemListSettings();
					modems.Add(new ModemSettings
					{
						Name = "Модем 1",
						CommandPort = settings.CommandPort,
						AudioPort = settings.AudioPort,
						LocalAbonentPhone = settings.LocalAbonentPhone,
						Codec = settings.Codec
					});
					settings.Modems = modems;
				}
				settings.Save();
				LogInfo("Upgraded");
			}
		}
		public static string GetDefaultRecordsDir()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
				settings.ApplicationFilesDirectory,
				"Records");
		}
		public static void CheckSettings()
		{
			// Only an empty string is replaced with the default folder, and nothing is saved here.
			if (settings.RecordsDirectory == "")
			{
				settings.RecordsDirectory = GetDefaultRecordsDir();
			}
		}

		public static bool IsMinimizeInTray()
		{
			return settings.MinimizeInTray;
		}
		public static double GetWindowLeftPosition()
		{
			return settings.WindowLeftPosition;
		}
		public static double GetWindowTopPosition()
		{
			return settings.WindowTopPosition;
		}

		public static int GetModemsCount()
		{
			return settings.Modems.Count();
		}
		public static ModemSettings GetModem(int index)
		{
			return settings.Modems[index];
		}

		public static void Save()
		{
			// при сохранении отмена изменений(с возвращением в оригинальное состояние) дельту не запоминаем!
			var temp = new ModemSettings();
			// The temporary entry is added and removed again before saving, so the list's contents
			// are the same afterwards.
			settings.Modems.Add(temp);
			settings.Modems.Remove(temp);
			settings.Save();
			LogInfo("Saved");
		}

		public static void AddModem(ModemSettings modem)
		{
			settings.Modems.Add(modem);
			Save();
		}
		public static void DeleteModem(ModemSettings modem)
		{
			settings.Modems.Remove(modem);
			Save();
		}
		#endregion

		#region Internal Methods
		internal static void SetWindowPosition(double left, double top)
		{
			settings.WindowLeftPosition = left;
			settings.WindowTopPosition = top;
		}
		#endregion

		#region Private Methods
		static void LogInfo(string message)
		{
			Log.Info("[SettingsManager] -> " + message);
		}
		#endregion
	}
}
