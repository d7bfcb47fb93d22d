/*
 * Converts three framework enums to their underlying integer values with plain casts, so each
 * result is the member's declared number.
 */
namespace Amazon.ZalraLor.Config.Internal.Framework
{
    internal static class FrameworkEnumExtensions
    {
        public static int ToInt(this FrameworkStateEnum frameworkStateEnum)
        {
            return (int) frameworkStateEnum;
        }

        public static int ToInt(this BellatiaCredentialsEnum bellatiaCredentialsEnum)
        {
            return (int) bellatiaCredentialsEnum;
        }

        public static int ToInt(this SsmAccessEnum ssmAccessEnum)
        {
            return (int) ssmAccessEnum;
        }
    }
}
