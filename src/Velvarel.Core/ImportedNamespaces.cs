// Namespaces that first-commit files import though no type of theirs is left; a namespace
// only exists once a type is declared in it, so each holds one empty internal class.
namespace Velvarel.Core.Comm.Cloud { internal static class ImportedNamespace { } }
namespace Velvarel.Core.Diagnostics { internal static class ImportedNamespace { } }
namespace Velvarel.Core.Diagnostics.Metrics { internal static class ImportedNamespace { } }
namespace Velvarel.Core.Exceptions { internal static class ImportedNamespace { } }
namespace Velvarel.Core.Extensions { internal static class ImportedNamespace { } }
namespace Velvarel.Core.Logic { internal static class ImportedNamespace { } }
namespace Velvarel.Core.Overlay { internal static class ImportedNamespace { } }
namespace Velvarel.Core.Protocol { internal static class ImportedNamespace { } }
namespace Velvarel.Core.Service { internal static class ImportedNamespace { } }
namespace Velvarel.Core.Stats { internal static class ImportedNamespace { } }
namespace Velvarel.Core.Upnp { internal static class ImportedNamespace { } }
namespace Velvarel.Core.Utilities { internal static class ImportedNamespace { } }
namespace Velvarel.Core.Utility { internal static class ImportedNamespace { } }
namespace Velvarel.Core.Utils { internal static class ImportedNamespace { } }
