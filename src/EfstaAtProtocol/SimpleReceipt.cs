/*
 * Holds the receipt body used by a Transaction and by a TransactionCompletion, inheriting location
 * and terminal stamping from RequestBase. Most fields use DefaultValueHandling.Ignore, so null
 * strings, a false bool and a zero count are dropped from the JSON. Header and Footer lack it and
 * follow the serializer's own null handling. Amounts and dates are strings formatted before they
 * are set. Transaction.InvertTransaction changes Total, Reason, VoidTransaction, RefFiscalNumber
 * and the positions when a receipt is reversed.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaAt.EfstaAtProtocol {
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by Json serializer")]
    internal sealed class SimpleReceipt : RequestBase {
        [JsonProperty("D", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string DateTime { get; set; }

        [JsonProperty("TN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TransactionNumber { get; set; }

        /// <summary>
        /// False is the default and is omitted, so the Void key appears only when this is true.
        /// </summary>
        [JsonProperty("Void", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal bool VoidTransaction { get; set; }

        [JsonProperty("RD", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string RefDateTime { get; set; }

        [JsonProperty("RTL", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string RefTransactionLocation { get; set; }

        [JsonProperty("RTT", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string RefTransactionTerminal { get; set; }

        [JsonProperty("RTN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string RefTransactionNumber { get; set; }

        /// <summary>
        /// Filled from the referenced transaction's fiscal number by InvertTransaction, which also
        /// copies that number onto each position.
        /// </summary>
        [JsonProperty("RFN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string RefFiscalNumber { get; set; }

        [JsonProperty("DT", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string DocumentType { get; set; }

        [JsonProperty("DN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string DocumentNumber { get; set; } // Table number

        [JsonProperty("NFS", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string NonFiscalSigned { get; set; }

        [JsonProperty("NF", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string NonFiscal { get; set; }

        [JsonProperty("FN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string FiscalNumber { get; set; }

        [JsonProperty("TP", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TransactionPoint { get; set; }

        /// <summary>
        /// Stays a string. InvertTransaction passes it through OrderHelpers.InverseMoneyString
        /// rather than parsing it here.
        /// </summary>
        [JsonProperty("T", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Total { get; set; } // Total include order tax and discount, result amount

        [JsonProperty("PosA", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal List<PositionLine> Positions { get; set; }

        /// <summary>
        /// Zero is omitted, so a receipt whose count was never set sends no PosC key.
        /// </summary>
        [JsonProperty("PosC", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal int PositionsCount { get; set; }

        [JsonProperty("PayA", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal List<Payment> Payments { get; set; }

        [JsonProperty("TaxA", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal List<Tax> TaxArray { get; set; }

        [JsonProperty("Rsn", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Reason { get; set; }

        [JsonProperty("Ctm", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal CustomerData CustomerData { get; set; }

        [JsonProperty("Test", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal bool Test { get; set; } // Set true for testing

        [JsonProperty("DD", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string DocumentDelivery { get; set; }

        [JsonProperty("Head")]
        internal InfoText Header { get; set; }

        [JsonProperty("Foot")]
        internal InfoText Footer { get; set; }

        /// <summary>
        /// Starts as "0" rather than null, so DefaultValueHandling.Ignore does not drop it. The key
        /// is written unless the property is set to null.
        /// </summary>
        [JsonProperty("AT_Storno", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string AT_Storno { get; set; } = "0";
    }
}
