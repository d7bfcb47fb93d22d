/*
 * Logging contract with four levels: error, warning, information and debugging. Each level takes a
 * message and a params array of extra values.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface ILogger
    {
        void LogError(string message, params object[] parameters);

        void LogWarning(string message, params object[] parameters);

        void LogInformation(string message, params object[] parameters);

        void LogDebugging(string message, params object[] parameters);
    }
}
