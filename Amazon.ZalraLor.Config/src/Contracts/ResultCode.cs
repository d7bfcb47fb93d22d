namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Result codes a plugin reports in <see cref="Result.ResultCode"/>.
    /// </summary>
    public enum ResultCode
    {
        SUCCESS
    }
}
