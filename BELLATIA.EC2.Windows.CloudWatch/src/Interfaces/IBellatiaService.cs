/*
 * Common service contract: set a key and secret, get or set the region, and read the impaired
 * flag.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface IBellatiaService
    {
        void SetCredentials(string accessKey, string secretKey);

        string RegionName { get; set; }

        bool IsImpaired { get; }
    }
}
