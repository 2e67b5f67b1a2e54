using System.Configuration;

namespace UserImportTool.Properties
{
    /// <summary>
    /// Settings with their defaults in code, as the settings designer writes them.
    /// </summary>
    public sealed class AppSettings : ApplicationSettingsBase
    {
        private static readonly AppSettings _default = (AppSettings)Synchronized(new AppSettings());

        public static AppSettings Default
        {
            get { return _default; }
        }

        /// <summary>
        /// Folder of the mapping file under the common application data folder, with its own
        /// leading separator.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue(@"\ValteMex\UserImportTool\")]
        public string MappingFilePath
        {
            get { return (string)this["MappingFilePath"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("Mappings.xml")]
        public string MappingFile
        {
            get { return (string)this["MappingFile"]; }
        }

        /// <summary>
        /// Directory properties listed first when adding a property, by their shown name.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("Given-Name;Surname;Initials;Display-Name;E-mail-Addresses;Title;Department;Telephone-Number;Description;Is-Member-Of-DL")]
        public string TopAdProperties
        {
            get { return (string)this["TopAdProperties"]; }
        }

        /// <summary>
        /// Mailbox properties listed first when adding a property.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("DisplayName;Office;CustomAttribute1;HiddenFromAddressListsEnabled")]
        public string TopExProperties
        {
            get { return (string)this["TopExProperties"]; }
        }

        /// <summary>
        /// Account options that are not attributes, read by the directory import by name.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("ChangePasswordOnNextLogon;PasswordNeverExpires;CannotChangePassword")]
        public string AdditionalAdProperties
        {
            get { return (string)this["AdditionalAdProperties"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastFileName
        {
            get { return (string)this["LastFileName"]; }
            set { this["LastFileName"] = value; }
        }
    }
}
