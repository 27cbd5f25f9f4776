using System.Reflection;
using System.Runtime.CompilerServices;

// the version the heartbeat reports and /Stats shows (Util.GetAssemblyVersion), as the pelbevia-3.10.6.0 sources are
[assembly: AssemblyInformationalVersion("3.10.6.0")]

// pelbevia hosts the internal ContributionHost.
[assembly: InternalsVisibleTo("pelbevia")]
[assembly: InternalsVisibleTo("Velvarel.Tests")]
// the configuration wizard uses PortMapper.GetRandomPort/IsValidPort
[assembly: InternalsVisibleTo("Velvarel.Node.Configuration")]
// the web UI's ContributionViewModel too
[assembly: InternalsVisibleTo("Velvarel.Node.Web")]
