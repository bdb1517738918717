using System.Configuration;
using System.Globalization;

namespace MideVio.Neo.SharedLibrary
{
    /// <summary>
    /// Reads the processor settings from the application configuration file (appSettings)
    /// </summary>
    public class ProcessorConfigurationView
    {
        /// <summary>
        /// Queue settings: the path of the queue named by the key. A missing path throws.
        /// </summary>
        public static MsmqData GetMsmqData(string name)
        {
            MsmqData data = new MsmqData();
            data.Path = GetRequiredSetting(name);
            return data;
        }

        /// <summary>
        /// Timer settings: the interval in milliseconds. A missing or non-numeric value throws.
        /// </summary>
        public static TimerIntervalData GetTimerIntervalData(string name)
        {
            TimerIntervalData data = new TimerIntervalData();
            data.Interval = double.Parse(GetRequiredSetting(name), CultureInfo.InvariantCulture);
            return data;
        }

        /// <summary>
        /// Version and log file prefix of the processor; either may be null.
        /// </summary>
        public static ProcessorSettings GetProcessorSettings()
        {
            ProcessorSettings settings = new ProcessorSettings();
            settings.VersionInfo = ConfigurationManager.AppSettings["VersionInfo"];
            settings.LogFilePath = ConfigurationManager.AppSettings["LogFilePath"];
            return settings;
        }

        private static string GetRequiredSetting(string name)
        {
            string value = ConfigurationManager.AppSettings[name];
            if (value == null || value.Trim().Length == 0)
                throw new ConfigurationErrorsException("The setting " + name + " is missing from appSettings.");
            return value;
        }
    }

    public class MsmqData
    {
        public string Path;
    }

    public class TimerIntervalData
    {
        public double Interval;
    }

    public class ProcessorSettings
    {
        public string VersionInfo;
        public string LogFilePath;
    }
}
