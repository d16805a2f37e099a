/*
 * Extension methods that turn objects into JSON text and back with Newtonsoft.Json, optionally
 * writing the JSON to the plugin log. Failures are logged as errors and rethrown unchanged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.EfstaAt.Helpers
{
    internal static class JsonHelper
    {
        internal static string SerializeToJson<T>(this T contract, bool logJson = true, bool prettyPrint = true)
        {
            string result;
            try
            {
                result = JsonConvert.SerializeObject(contract, prettyPrint ? Formatting.Indented : Formatting.None);
            }
            catch (System.Exception e)
            {
                Log.Error("Couldn't to serialize data.", e);
                throw;
            }

            // The JSON is logged only after serialization succeeds, so an object that fails to
            // serialize never reaches the log as JSON.
            if (logJson) Log.Info($"{nameof(JsonHelper)}.{nameof(SerializeToJson)}:{System.Environment.NewLine}{result}");

            return result;
        }

        internal static T DeserializeFromJson<T>(this string json, bool logJson = true)
        {
            // The input is parsed and re-indented only for the log, so with logJson true,
            // malformed text throws here, before the guarded deserialization, and the catch below
            // does not report it.
            if (logJson) Log.Info($"{nameof(JsonHelper)}.{nameof(DeserializeFromJson)}:{System.Environment.NewLine}{JToken.Parse(json).ToString(Formatting.Indented)}");

            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (System.Exception e)
            {
                Log.Error("Couldn't to deserialize data.", e);
                throw;
            }
        }
    }
}
