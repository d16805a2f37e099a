/*
 * Models a completed transaction read from JSON, with its sequence number, result, receipt, fiscal
 * data and closure info. It can arrive wrapped under a TraC key, read through
 * RootTransactionCompletion. VoidingTransaction copies one of these and adds a _ type key set to
 * "Tra".
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaAt.EfstaAtProtocol {
    #region TransactionCompletionFromStore

    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by Json deserializer")]
    internal sealed class RootTransactionCompletion {
        [JsonProperty]
        internal TransactionCompletion TraC { get; set; }
    }

    #endregion

    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by Json deserializer")]
    internal class TransactionCompletion {
        [JsonProperty("SQ")]
        internal int SequenceNumber { get; set; }

        [JsonProperty]
        internal Result Result { get; set; }

        [JsonProperty("ESR")]
        internal SimpleReceipt SimpleReceipt { get; set; }

        [JsonProperty("Fis")]
        internal FiscalData FiscalData { get; set; }

        [JsonProperty("Z")]
        internal ZInfo ZInfo { get; set; }
    }

    internal class VoidingTransaction : TransactionCompletion {
        [JsonProperty("_")]
        internal string TypeName { get; set; } = "Tra";

        /// <summary>
        /// Copies references, not contents, so the new object shares Result, SimpleReceipt,
        /// FiscalData and ZInfo with the source, and changes made through either are seen by both.
        /// A null source throws.
        /// </summary>
        public VoidingTransaction(TransactionCompletion source) {
            SequenceNumber = source.SequenceNumber;
            Result = source.Result;
            SimpleReceipt = source.SimpleReceipt;
            FiscalData = source.FiscalData;
            ZInfo = source.ZInfo;
        }
    }
}
