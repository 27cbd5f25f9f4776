using System.IO;
using System.Reflection;

namespace Velvarel.Node
{
	internal static class ResourceUtil
	{
		/// <summary>
		/// Reads an embedded resource of the assembly as text.
		/// </summary>
		public static string GetEmbeddedResourceAsString(Assembly assembly, string resourceName)
		{
			// A missing resource name gives a null stream, and the StreamReader then throws
			// ArgumentNullException.
			using (Stream stream = assembly.GetManifestResourceStream(resourceName))
			using (var reader = new StreamReader(stream))
			{
				return reader.ReadToEnd();
			}
		}
	}
}
