namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    /// <summary>
    /// Marks the data that passes between the components of a flow: log data and metric data.
    /// </summary>
    public interface IData
    {
    }
}
