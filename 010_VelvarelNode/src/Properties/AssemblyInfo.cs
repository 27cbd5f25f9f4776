using System.Runtime.CompilerServices;

// pelbevia hosts the internal ContributionHost.
[assembly: InternalsVisibleTo("pelbevia")]
[assembly: InternalsVisibleTo("Velvarel.Tests")]
