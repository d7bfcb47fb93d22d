// Namespaces the service imports that hold nothing it uses yet.
namespace Ec2ConfigLibrary.DataObjects { public static class NamespaceInfo { } }
namespace Ec2ConfigLibrary.InstanceMetadataService { public static class NamespaceInfo { } }
namespace Ec2ConfigLibrary.plugins { public static class NamespaceInfo { } }
namespace Ec2ConfigLibrary.Services { public static class NamespaceInfo { } }
