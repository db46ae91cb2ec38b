// Stand-in for the nopCommerce host: namespaces the plugin imports without using a type from them.
namespace Nop.Core.Domain.Logging { internal static class NamespaceMarker { } }
namespace Nop.Core.Domain.Messages { internal static class NamespaceMarker { } }
namespace Nop.Core.Domain.Seo { internal static class NamespaceMarker { } }
namespace Nop.Core.Http.Extensions { internal static class NamespaceMarker { } }
namespace Nop.Services.Authentication.External { internal static class NamespaceMarker { } }
namespace Nop.Services.Media { internal static class NamespaceMarker { } }
namespace Nop.Services.Tax { internal static class NamespaceMarker { } }
