/*
 * Reads this plugin's file version and parses version strings, returning null with a log entry
 * when parsing fails.
 */
using System;
using System.Reflection;

namespace Brarovo.Front.Api.EfstaAt.Helpers
{
    internal static class AssemblyHelpers
    {
        internal static string GetPluginVersion() => Assembly.GetCallingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;

        /// <summary>
        /// For example, 1.2.3 parses to a Version, while null, empty or 1.x yields null.
        /// </summary>
        internal static Version TryParseVersion(string source)
        {
            if (!string.IsNullOrEmpty(source) && Version.TryParse(source, out Version result))
            {
                return result;
            }
            Log.Info("Unable to parse version " + source);

            return null;
        }
    }
}
