using System.Reflection;

namespace Intuit.Jalrato.Esd.Core.Specific.Net
{
    /// <summary>
    /// Network helpers.
    /// </summary>
    internal static class NetworkUtilities
    {
        /// <summary>
        /// Gets the user agent the updater sends: "&lt;library assembly name&gt;/&lt;version&gt;".
        /// </summary>
        public static string GetIntuitUpdaterUserAgentText()
        {
            AssemblyName name = typeof(NetworkUtilities).Assembly.GetName();
            return name.Name + "/" + name.Version;
        }
    }
}
