// Namespaces Service.cs imports that hold nothing it uses yet.
namespace Ec2.Plugin.Common { public static class NamespaceInfo { } }
namespace Ec2Config.Ec2ConsoleLogger { public static class NamespaceInfo { } }
