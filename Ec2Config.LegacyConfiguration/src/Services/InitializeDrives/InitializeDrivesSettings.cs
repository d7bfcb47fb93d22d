/*
 * Holds the two plugin options read from settings: whether drive initialization is skipped, and
 * the TRIM state requested for formatting, where null means no preference. Two instances are equal
 * when both values match.
 */
namespace Ec2Config.LegacyConfiguration.Services.InitializeDrives
{
    public class InitializeDrivesSettings
    {
        /// <summary>
        /// When true, Execute returns before touching TRIM or any disk.
        /// </summary>
        public bool IsDisabled { get; }

        /// <summary>
        /// Null: not set 
        /// via settings.
        /// </summary>
        public bool? ShouldFormatWithTrim { get; }

        public InitializeDrivesSettings(bool isDisabled, bool? shouldFormatWithTrim)
        {
            IsDisabled = isDisabled;
            ShouldFormatWithTrim = shouldFormatWithTrim;
        }
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            var ss = (InitializeDrivesSettings)obj;
            // Nullable comparison treats two nulls as equal and null as different from true or
            // false.
            return IsDisabled == ss.IsDisabled && ShouldFormatWithTrim == ss.ShouldFormatWithTrim;
        }

        public override int GetHashCode()
        {
            // An anonymous type is used so equal instances, as defined by Equals, produce equal
            // hashes.
            return new { IsDisabled, ShouldFormatWithTrim, IsNotNullShouldFormatWithTrim = ShouldFormatWithTrim != null }.GetHashCode();
        }

        /// <summary>
        /// Returned when neither user data nor the settings file gives usable settings;
        /// initialization runs, and with a null TRIM request TRIM is turned off during formatting.
        /// </summary>
        public static InitializeDrivesSettings GetDefaultSettings()
        {
            return new InitializeDrivesSettings(false, null);
        }
    }
}
