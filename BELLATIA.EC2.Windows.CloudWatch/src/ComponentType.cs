/*
 * Marks whether a component is on the input or the output side.
 */
namespace BELLATIA.EC2.Windows.CloudWatch
{
    public enum ComponentType
    {
        Input,
        Output
    }
}
