namespace Velvarel.Node.Web.Utility
{
    using System.Runtime.CompilerServices;
    using System.Web.Mvc;
    using Newtonsoft.Json;

    public static class HtmlHelperExtensions
    {
        /// <summary>
        /// Serializes the target to JSON.
        /// </summary>
        /// <param name="helper">The helper.</param>
        /// <param name="target">The target.</param>
        /// <returns>A serialized JSON string.</returns>
        public static string SerializeToJS(this HtmlHelper helper, object target)
        {
            // Uses Json.NET default settings. The helper argument is unused, and a null target
            // yields the text "null".
            return JsonConvert.SerializeObject(target);
        }
    }
}
