/*
 * Holds customer details attached to a receipt under SimpleReceipt's Ctm key. Each internal
 * property is written under the short JSON name in its attribute, which Newtonsoft honours for
 * non-public members because of JsonProperty.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaAt.EfstaAtProtocol {
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by Json serializer")]
    internal sealed class CustomerData {
        [JsonProperty("Nam")]
        internal string Name { get; set; }

        [JsonProperty("Nam2")]
        internal string Name2 { get; set; }

        [JsonProperty("Adr")]
        internal string Address { get; set; }

        [JsonProperty("Adr2")]
        internal string Address2 { get; set; }

        [JsonProperty("Zip")]
        internal string Postal { get; set; }

        [JsonProperty("City")]
        internal string City { get; set; }

        [JsonProperty("Ctry")]
        internal string Country { get; set; }

        /// <summary>
        /// VAT maps to the TaxId key. All values are plain strings, so any formatting or checking
        /// happens before they are set.
        /// </summary>
        [JsonProperty("TaxId")]
        internal string VAT { get; set; }

        [JsonProperty("CN")]
        internal string CustomerNumber { get; set; }

        [JsonProperty("Cat")]
        internal string Category { get; set; }
    }
}
