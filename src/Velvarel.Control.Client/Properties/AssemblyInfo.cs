using System.Runtime.CompilerServices;

// The node uses the client's internal NodeClient and ContributionMetrics.
[assembly: InternalsVisibleTo("Velvarel.Node")]
[assembly: InternalsVisibleTo("Velvarel.Tests")]
