/*
 * Static forwarders that pass info, warning and error messages, optionally with an exception, to
 * PluginContext.Log.
 */
namespace Brarovo.Front.Api.EfstaAt.Helpers
{
    internal static class Log
    {
        internal static void Info(string message)
        {
            PluginContext.Log.Info(message);
        }

        internal static void Warn(string message)
        {
            PluginContext.Log.Warn(message);
        }

        internal static void Error(string message)
        {
            PluginContext.Log.Error(message);
        }

        internal static void Error(string message, System.Exception e)
        {
            PluginContext.Log.Error(message, e);
        }
    }
}
