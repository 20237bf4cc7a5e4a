using System;
using System.Net;
using FenbeLio.Properties;

namespace FenbeLio.Tools
{
	/// <summary>
	/// Update check: the newest version number is read as plain text from UpdateVersionUri, and the
	/// download page is UpdatePageUri. Both are application settings.
	/// </summary>
	internal static class ApplicationUpdater
	{
		/// <summary>
		/// The download page of new versions.
		/// </summary>
		public static string Uri
		{
			get { return Settings.Default.UpdatePageUri; }
		}

		/// <summary>
		/// The newest version number, or null when it cannot be read or is not a version.
		/// </summary>
		public static string GetAvailableNewVersion()
		{
			try
			{
				using (WebClient client = new WebClient())
				{
					Version version;
					if (Version.TryParse(client.DownloadString(Settings.Default.UpdateVersionUri).Trim(), out version))
					{
						return version.ToString();
					}
				}
			}
			catch (Exception ex)
			{
				Log.Warn("[ApplicationUpdater] -> Can't read new version: " + ex.Message);
			}
			return null;
		}

		/// <summary>
		/// True when newVersion is newer than current.
		/// </summary>
		public static bool CompareVersions(string current, string newVersion)
		{
			return new Version(newVersion) > new Version(current);
		}
	}
}
