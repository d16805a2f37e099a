/*
 * Base for outgoing requests that stamps each instance with the location and terminal from
 * RestaurantHelpers when it is constructed. Derived types such as SimpleReceipt add their own
 * fields on top.
 */
using System.Diagnostics.CodeAnalysis;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaAt.EfstaAtProtocol {
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by Json serializer")]
    internal abstract class RequestBase {
        [JsonProperty("TL", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TransactionLocation { get; private set; }

        [JsonProperty("TT", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TransactionTerminal { get; private set; }

        [JsonProperty("Opr", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string OperatorId { get; set; }

        [JsonProperty("OprN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string OperatorName { get; set; }

        /// <summary>
        /// The private setters leave this constructor as the only place in code that assigns them,
        /// so a request keeps the values that were current when it was created.
        /// </summary>
        protected RequestBase() {
            TransactionLocation = RestaurantHelpers.TransactionLocation;
            TransactionTerminal = RestaurantHelpers.TransactionTerminal;
        }
    }
}
