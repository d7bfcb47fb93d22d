/*
 * Configuration of one component: its id, its full name and a string-to-string parameter map.
 */
using System.Collections.Generic;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration
{
    public interface IComponentConfiguration
    {
        string Id { get; }

        string FullName { get; }

        IDictionary<string, string> Parameters { get; }
    }
}
