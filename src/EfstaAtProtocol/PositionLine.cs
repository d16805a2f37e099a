/*
 * Describes one receipt line inside SimpleReceipt.Positions. Every field except Type carries
 * DefaultValueHandling.Ignore, so a null string is left out of the JSON rather than written as
 * null, while Type is always written, even for Pos, the zero value. Money, quantity and percent
 * travel as preformatted strings. Transaction.InvertTransaction rewrites Amount, Quantity and
 * RefFiscalNumber and negates ResultSum when a receipt is reversed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaAt.EfstaAtProtocol {
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by Json deserializer")]
    internal sealed class PositionLine {
        [JsonProperty("PTY")]
        internal PositionType Type { get; set; }

        [JsonProperty("PN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string PositionNumber { get; set; }

        [JsonProperty("Dsc", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Description { get; set; }

        [JsonProperty("Amt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Amount { get; set; } // Amount includes order tax and discount, result amount

        [JsonProperty("Qty", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Quantity { get; set; }

        [JsonProperty("QtyU", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string QuantityUnit { get; set; }

        [JsonProperty("Pri", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Price { get; set; }

        [JsonProperty("Prc", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Percent { get; set; }

        [JsonProperty("TaxG", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TaxGroup { get; set; }

        /// <summary>
        /// Null on a normal sale, so it is omitted. InvertTransaction sets it to the referenced
        /// transaction's fiscal number.
        /// </summary>
        [JsonProperty("RFN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string RefFiscalNumber { get; set; }

        [JsonProperty("Rsn", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Reason { get; set; }

        [JsonProperty("PT_TaxExemptionCode", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string ExemptionCode { get; set; }

        [JsonProperty("PT_TaxExemptionReason", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string ExemptionReason { get; set; }

        /// <summary>
        /// Public but excluded by JsonIgnore, so it stays on the object for local sums. For
        /// example, 12.50 becomes -12.50 when the receipt is inverted.
        /// </summary>
        [JsonIgnore]
        public decimal ResultSum { get; set; } // Not serialize. Sum for result positions
    }

    /// <summary>
    /// Position line kinds: an item, a text line, a discount of the item before it, a prepayment.
    /// </summary>
    internal enum PositionType {
        Pos,
        Lin,
        Mod,
        Adv
    }
}
