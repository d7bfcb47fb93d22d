/*
 * Engine contract: it is configured from engine settings, can be started and stopped, and receives
 * processed data along with the context and the id of the component that produced it.
 * ConfigureDiagnosticMessage exposes text about configuration.
 */
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
using System.Collections.Generic;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface IEngine
    {
        bool Configure(IEngineConfiguration engineConfiguration);

        void DataProcessed(IContext context, string componentId, IEnumerable<IData> data);

        void Start();

        void Stop();

        string ConfigureDiagnosticMessage { get; }
    }
}
