using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Velvarel.Tests")]
