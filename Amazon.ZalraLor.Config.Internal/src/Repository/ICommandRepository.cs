/*
 * Contract for a stoppable command store that announces changes through an event.
 */
using System.Xml.Serialization;

namespace Amazon.ZalraLor.Config.Internal.Repository
{
    internal interface ICommandRepository
    {
        void Stop();

        event CommandRepositoryChangedEventHandler CommandRepositoryChanged;
    }
}
