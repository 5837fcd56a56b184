// Namespaces that callers import and from which nothing is used yet.
namespace Cpq.Core.AppSuite { internal static class NamespaceMarker { } }
namespace Cpq.Core.Security { internal static class NamespaceMarker { } }
namespace Cpq.Core.Library { internal static class NamespaceMarker { } }
namespace Cpq { public enum CaptureDocMode { Part, Assembly, Drawing } }
