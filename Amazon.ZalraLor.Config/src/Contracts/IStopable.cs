namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// A named component that can be asked to stop.
    /// </summary>
    public interface IStopable
    {
        /// <summary>
        /// Gets the friendly name of the component.
        /// </summary>
        string FriendlyName { get; }

        /// <summary>
        /// Requests the stop of the component's operation.
        /// </summary>
        /// <param name="stopType">Stop type to evaluate.</param>
        void RequestStop(StopType stopType);
    }
}
