/*
 * One tax group entry of SimpleReceipt.TaxArray, with net, tax and gross amounts as preformatted
 * strings that are omitted when null.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaAt.EfstaAtProtocol {
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by Json deserializer")]
    internal sealed class Tax {
        [JsonProperty("TaxG", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TaxGroup { get; set; }

        [JsonProperty("Prc", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Percent { get; set; }

        [JsonProperty("Net", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string ExcludingTaxAmount { get; set; } // Amount without tax

        [JsonProperty("TAmt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TaxAmount { get; set; }

        [JsonProperty("Amt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string IncludingTaxAmount { get; set; } // Amount with tax

        /// <summary>
        /// Defaults to "Tax", a non-null value with no Ignore setting, so the _ key is written for
        /// every instance unless it is changed.
        /// </summary>
        [JsonProperty("_")]
        internal string TypeName { get; set; } = nameof(Tax);
    }
}
