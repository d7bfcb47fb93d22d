/*
 * Input component that gets log data inside a given context.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface ILogInputComponent : ILogComponent
    {
        void GetLogData(IContext logContext);
    }
}
