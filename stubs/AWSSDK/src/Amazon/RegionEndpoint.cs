// Stand-in for the service SDK's Amazon.RegionEndpoint.
using System;

namespace Amazon
{
    /// <summary>
    /// A region, known by its system name such as <c>us-east-1</c>.
    /// </summary>
    public class RegionEndpoint
    {
        /// <summary>
        /// This stub defines only these two regions, unlike the SDK's RegionEndpoint, which also
        /// has fields for the other regions, such as EUWest1.
        /// </summary>
        public static readonly RegionEndpoint USEast1 = new RegionEndpoint("us-east-1");
        public static readonly RegionEndpoint USWest1 = new RegionEndpoint("us-west-1");

        private RegionEndpoint(string systemName)
        {
            SystemName = systemName;
        }

        public string SystemName { get; private set; }

        public static RegionEndpoint GetBySystemName(string systemName)
        {
            if (string.IsNullOrWhiteSpace(systemName))
                throw new ArgumentNullException("systemName");
            return new RegionEndpoint(systemName.Trim().ToLowerInvariant());
        }

        public override string ToString()
        {
            return SystemName;
        }

        public override bool Equals(object obj)
        {
            var other = obj as RegionEndpoint;
            return other != null && other.SystemName == SystemName;
        }

        public override int GetHashCode()
        {
            return SystemName.GetHashCode();
        }
    }
}
