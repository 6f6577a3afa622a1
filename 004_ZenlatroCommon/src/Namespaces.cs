// Namespaces that files of this project import but whose types none of them uses: each holds
// only a marker so that the using directives resolve.
namespace Zenlatro.Common.Serializers { internal static class NamespaceMarker { } }
namespace Zenlatro.Common.MultiEntityTranslation { internal static class NamespaceMarker { } }
namespace Zenlatro.Common.Models { internal static class NamespaceMarker { } }
namespace Zenlatro.Common.Json { internal static class NamespaceMarker { } }
namespace Zenlatro.Common.Extensions { internal static class NamespaceMarker { } }
namespace Zenlatro.Common.Validations { internal static class NamespaceMarker { } }
namespace Zenlatro.Common.Entities.Roster { internal static class NamespaceMarker { } }
namespace Zenlatro.Common.Entities.SharePoint { internal static class NamespaceMarker { } }
namespace Zenlatro.Common.Entities.Content { internal static class NamespaceMarker { } }
namespace Zenlatro.Common.Entities.TeamProcess.Triggers { internal static class NamespaceMarker { } }
