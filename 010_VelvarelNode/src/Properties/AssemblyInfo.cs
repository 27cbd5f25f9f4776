using System.Runtime.CompilerServices;

// pelbevia hosts the internal ContributionHost.
[assembly: InternalsVisibleTo("pelbevia")]
[assembly: InternalsVisibleTo("Velvarel.Tests")]
// the configuration wizard uses PortMapper.GetRandomPort/IsValidPort
[assembly: InternalsVisibleTo("Velvarel.Node.Configuration")]
// the web UI's ContributionViewModel too
[assembly: InternalsVisibleTo("Velvarel.Node.Web")]
