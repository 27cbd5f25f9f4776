// Namespaces that first-commit files import though no type of theirs is left; a namespace
// only exists once a type is declared in it, so each holds one empty internal class.
namespace Velvarel.Node.Config { internal static class ImportedNamespace { } }
namespace Velvarel.Node.Tracking { internal static class ImportedNamespace { } }
namespace Velvarel.Node.Sync.Schema.Requests { internal static class ImportedNamespace { } }
