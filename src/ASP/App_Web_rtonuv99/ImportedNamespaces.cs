// Namespaces the error page imports though no type of theirs is left; a namespace
// only exists once a type is declared in it, so each holds one empty internal class.
namespace Velvarel.Data { internal static class ImportedNamespace { } }
namespace Velvarel.Security.Entities { internal static class ImportedNamespace { } }
