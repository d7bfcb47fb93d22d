namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface IOsInformationProvider
    {
        // Return true if OS version is greater than Windows Server 2003
        bool CheckOSVersionGreaterThan2003();
    }
}
