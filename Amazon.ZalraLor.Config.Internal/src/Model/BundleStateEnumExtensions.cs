namespace Amazon.ZalraLor.Config.Internal.Model
{
    /// <summary>
    /// Extension methods for the installation state of the package
    /// </summary>
    public static class BundleStateEnumExtensions
    {
        /// <summary>
        /// Is the bundle in an installed state?
        /// </summary>
        /// <param name="bundle"></param>
        /// <returns></returns>
        public static bool IsInstalled(this BundleStateEnum bundle)
        {
            // The enum default value also counts as not installed, so a state that was never set
            // reads as uninstalled.
            return !(bundle == default(BundleStateEnum) ||
                     bundle == BundleStateEnum.Uninstalled);
        }

        /// <summary>
        /// Is the bundle absent?
        /// </summary>
        /// <param name="bundle"></param>
        /// <returns></returns>
        public static bool IsNotPresent(this BundleStateEnum bundle)
        {
            return bundle == BundleStateEnum.NotPresent;
        }
    }
}
