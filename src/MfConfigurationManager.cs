namespace Intel.DAL.MasterFrame.Utils
{
    using System.Collections.Specialized;
    using System.Configuration;
    using System.IO;

    /// <summary>
    /// Reads MasterFrame's own configuration file, the one beside the MasterFrame assembly and named
    /// after it, whichever process hosts the server. The file is read anew on each access.
    /// </summary>
    public static class MfConfigurationManager
    {
        public static string MasterFrameRegisteredLocation
        {
            get { return Path.GetDirectoryName(typeof(MfConfigurationManager).Assembly.Location); }
        }

        public static string MasterFrameConfigFileName
        {
            get { return Path.GetFileName(typeof(MfConfigurationManager).Assembly.Location) + ".config"; }
        }

        /// <summary>The appSettings; a missing key gives null.</summary>
        public static NameValueCollection AppSettings
        {
            get
            {
                NameValueCollection settings = new NameValueCollection();
                foreach (KeyValueConfigurationElement setting in Open().AppSettings.Settings)
                {
                    settings[setting.Key] = setting.Value;
                }
                return settings;
            }
        }

        public static object GetSection(string sectionName)
        {
            return Open().GetSection(sectionName);
        }

        static Configuration Open()
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = Path.Combine(MasterFrameRegisteredLocation, MasterFrameConfigFileName);
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }
    }
}
