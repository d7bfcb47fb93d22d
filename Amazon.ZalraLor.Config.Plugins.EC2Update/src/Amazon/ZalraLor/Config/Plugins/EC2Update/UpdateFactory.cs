using System;

namespace Amazon.ZalraLor.Config.Plugins.EC2Update
{
    /// <summary>
    /// Creates the update agent for the program's install folder; does no work and throws nothing.
    /// </summary>
    public static class UpdateFactory
    {
        public static UpdateAgent CreateUpdater()
        {
            return new UpdateAgent(AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
