/*
 * Models closure data read with a completed transaction: period, index, total, last closure time
 * and sequence number, plus per-tax totals in ZTax. InfoText wraps the text used as a receipt's
 * Head and Foot.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaAt.EfstaAtProtocol {
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by Json deserializer")]
    internal sealed class ZInfo {
        [JsonProperty("Per")]
        internal string ClosurePeriod { get; set; }

        [JsonProperty("ZI")]
        internal string ZReportIndex { get; set; }

        [JsonProperty("T")]
        internal string Total { get; set; }

        [JsonProperty("LastD")]
        internal string LastClosureDateTime { get; set; }

        /// <summary>
        /// An int, unlike the other closure fields here, which stay strings as received.
        /// </summary>
        [JsonProperty("LastSQ")]
        internal int LastSequenceNumber { get; set; }

        [JsonProperty("ZTaxA")]
        internal List<ZTax> ZTaxArray { get; set; }
    }

    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by Json deserializer")]
    internal sealed class ZTax {
        [JsonProperty("Pri")]
        internal string Price { get; set; }

        [JsonProperty("Amt")]
        internal string Amount { get; set; }
    }

    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by Json deserializer")]
    internal sealed class InfoText {
        [JsonProperty("Txt")]
        internal string Text { get; set; }
    }
}
