namespace Ec2Config.LegacyConfiguration
{
    /// <summary>
    /// Event enums
    /// </summary>
    public enum Ec2ConfigServiceEventType
    {
        /// <summary>
        /// The explicit zero is the enum's default value, so an unset event type reads as this
        /// member.
        /// </summary>
        ConfigurationComplete = 0
    }
}
