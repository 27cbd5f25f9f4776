using System.Reflection;

// Util.GetAssemblyCopyright reads it (the EULA and error pages show it).
[assembly: AssemblyCopyright("Copyright © Velvarel. All rights reserved.")]
