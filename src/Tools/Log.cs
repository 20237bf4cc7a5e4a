/*
 * Wraps one NLog logger behind static methods that each check a single process-wide enabled flag
 * before writing, so turning IsEnabled off silences every level at once. Start writes a startup
 * banner with product, version, operating system and processor details, and Stop writes a matching
 * stopped line.
 */
using System;
using System.Linq;
using System.Management;
using NLog;

namespace FenbeLio.Tools
{
    internal static class Log
    {
	    private static bool isEnabled = true;

	    /// <summary>
	    /// Obtained through GetCurrentClassLogger, so messages appear under the name of this class
	    /// whatever code calls it; the NLog configuration decides which levels reach any target.
	    /// </summary>
	    private static Logger logger = LogManager.GetCurrentClassLogger();

        internal static void Start()
        {
            if (IsEnabled)
            {
                logger.Trace("--------------------------------------------------------------------------------");
                logger.Trace("Log on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                logger.Trace(AssemblyInformation.GetProductName() + " Version " + AssemblyInformation.GetVersion() + " " + AssemblyInformation.GetCopyright() + " " + AssemblyInformation.GetCompanyName());
                logger.Trace(Environment.OSVersion.VersionString + " " + Environment.OSVersion.Platform + " " + Environment.OSVersion.ServicePack);
				// The WMI query result and any failure are held until after the search, so the
				// banner lines come out in the same order whether or not the query works.
				object osVer = null;
				string osVerEx = null;
	            try
	            {
		            using (var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
		            using (var found = searcher.Get())
		            {
		                // Takes the Caption of the first operating system object found, or null
		                // when the search finds none; the next step prints null as Unknown.
		                osVer = found.Cast<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();
		            }
	            }
	            catch (Exception ex)
	            {
		            osVerEx = ex.ToString();
	            }
	            var osVerStr = osVer != null ? osVer.ToString() : "Unknown";
				logger.Trace(osVerStr);
				logger.Trace(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
				logger.Trace("x64: " + Environment.Is64BitOperatingSystem);
				// A failed query is reported as a warning with the full exception text, after the
				// other environment lines.
				if (osVerEx != null) logger.Warn("Get OS Info Exception: " + osVerEx);
                logger.Info(AssemblyInformation.GetProductName() + " Started");
            }
        }
        internal static void Stop()
        {
            if (IsEnabled)
            {
                logger.Info(AssemblyInformation.GetProductName() + " Stopped");
            }
        }

        internal static void Trace(string message)
        {
            if (IsEnabled)
            {
                logger.Trace(message);
            }
        }
        internal static void Info(string message)
        {
            if (IsEnabled)
            {
                logger.Info(message);
            }
        }
        internal static void Warn(string message)
        {
            if (IsEnabled)
            {
                logger.Warn(message);
            }
        }
        internal static void Error(string message)
        {
            if (IsEnabled)
            {
                logger.Error(message);
            }
        }
        internal static void Fatal(string message)
        {
            if (IsEnabled)
            {
                logger.Fatal(message);
            }
        }

        internal static void ErrorException(string message, Exception exception)
        {
            if (IsEnabled)
            {
                // The exception is passed as NLog's exception argument, separate from the message,
                // so the configured layout can render its details.
                logger.Error(exception, message);
            }
        }
        internal static void FatalException(string message, Exception exception)
        {
            if (IsEnabled)
            {
                logger.Fatal(exception, message);
            }
        }

        public static bool IsEnabled
        {
            set
            {
                Log.isEnabled = value;
            }
            get
            {
                return Log.isEnabled;
            }
        }
    }
}
