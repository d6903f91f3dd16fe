using System.Configuration;

namespace SolmeRix.Properties
{
    /// <summary>
    /// The program's user settings.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Time between bearing samples, in milliseconds.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("500")]
        public int SamplingInterval
        {
            get { return (int)this["SamplingInterval"]; }
            set { this["SamplingInterval"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BearingLogDirectory
        {
            get { return (string)this["BearingLogDirectory"]; }
            set { this["BearingLogDirectory"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string TargetLogDirectory
        {
            get { return (string)this["TargetLogDirectory"]; }
            set { this["TargetLogDirectory"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string TextMessageLogDirectory
        {
            get { return (string)this["TextMessageLogDirectory"]; }
            set { this["TextMessageLogDirectory"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string XMLLogDirectory
        {
            get { return (string)this["XMLLogDirectory"]; }
            set { this["XMLLogDirectory"] = value; }
        }

        /// <summary>
        /// TCP port of the remote IP control server; 0 leaves it off.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int RemoteControlPort
        {
            get { return (int)this["RemoteControlPort"]; }
            set { this["RemoteControlPort"] = value; }
        }

        /// <summary>
        /// TCP port of the remote-site server; 0 leaves it off.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int RemoteSitePort
        {
            get { return (int)this["RemoteSitePort"]; }
            set { this["RemoteSitePort"] = value; }
        }

        /// <summary>
        /// Serial port of this workstation's radio modem; empty means none.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RadioModemPort
        {
            get { return (string)this["RadioModemPort"]; }
            set { this["RadioModemPort"] = value; }
        }

        /// <summary>
        /// Station number in the radio-modem network: 0 is the master, N is slave N.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int RadioModemStation
        {
            get { return (int)this["RadioModemStation"]; }
            set { this["RadioModemStation"] = value; }
        }
    }
}
