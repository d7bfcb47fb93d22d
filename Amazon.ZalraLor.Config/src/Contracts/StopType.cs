namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// The kind of stop requested from a running plugin.
    /// </summary>
    public enum StopType
    {
        SoftStop,
        HardStop,
        Shutdown,
        Timeout,
        PluginDisabled
    }
}
