/*
 * Contract for a host that is configured from a string, started and stopped, and that exposes a
 * configuration diagnostic message.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface ILogHost
    {
        void Configure(string configuration);

        string ConfigureDiagnosticMessage { get; }

        void Start();

        void Stop();
    }
}
