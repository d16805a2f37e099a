/*
 * Carries the status a response reports: RC as a ResultCode, an error code that may be a single
 * value or an array, a user message and warnings.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.EfstaAt.EfstaAtProtocol {
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by Json serializer")]
    internal sealed class Result {
        [JsonProperty("RC")]
        internal ResultCode ResultCode { get; set; }

        [JsonProperty("ErrorCode")]
        internal JToken ErrorCode { get; set; }

        /// <summary>
        /// Flattens ErrorCode. An array such as ["E1","E2"] becomes "E1, E2", a single value
        /// becomes its string, and a missing code gives null.
        /// </summary>
        internal string ErrorCodeStr => ErrorCode is JArray ? string.Join(", ", ErrorCode.ToObject<List<string>>()) : ErrorCode?.ToObject<string>();

        [JsonProperty]
        internal string UserMessage { get; set; }

        [JsonProperty("Warning")]
        internal List<string> DebugMessage { get; set; }
    }

    internal enum ResultCode {
        OK = 0,
        Error = 1
    }
}
