// Namespaces the Home views import though no type of theirs is used (System.Web.Optimization is a
// package not on Mono); a namespace only exists once a type is declared in it.
namespace System.Web.Optimization { internal static class ImportedNamespace { } }
