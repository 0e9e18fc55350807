using System;
using System.Collections.Generic;
using System.IO;

namespace RallaVik
{
    /// <summary>
    /// System properties, all handed to Java as -D options, and the program's folders.
    /// </summary>
    public static class SystemUtil
    {
        private static readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public static void SetProperty(string key, string value)
        {
            properties[key] = value;
        }

        public static string GetProperty(string key)
        {
            return properties.GetValueOrDefault(key);
        }

        public static List<string> GetPropertiesKeys()
        {
            return new List<string>(properties.Keys);
        }

        public static string GetSystemTempDir()
        {
            return Path.GetTempPath();
        }

        // The installation root: CSROOT when set, else the program's own folder.
        public static string GetCsRoot()
        {
            return Environment.GetEnvironmentVariable("CSROOT") ?? AppContext.BaseDirectory;
        }

        // One preferences folder for each major version.
        public static string getSettingsDirName()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Rennetor", RennetorVersion.MajorVersion);
        }
    }
}
