/*
 * Wraps a SimpleReceipt under the ESR key and turns an existing receipt into its reversal in
 * place.
 */
using System.Diagnostics.CodeAnalysis;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Brarovo.Front.Api.EfstaAt.LocalStorage;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaAt.EfstaAtProtocol {
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by Json serializer")]
    internal sealed class Transaction {
        [JsonProperty("ESR")]
        internal SimpleReceipt SimpleReceipt { get; set; }

        /// <summary>
        /// Requires SimpleReceipt and its Positions to be non-null. A null transactionInfo leaves
        /// every RefFiscalNumber null, which the serializer then omits. Only the reference fields,
        /// void flag, reason, Total and positions change. Calling it twice negates ResultSum back
        /// to its first value.
        /// </summary>
        internal void InvertTransaction(TransactionInfo transactionInfo = null, string reason = "Convidado recusou", bool isVoid = false) {
            SimpleReceipt.RefFiscalNumber = transactionInfo?.FiscalNumber;
            SimpleReceipt.VoidTransaction = isVoid;
            SimpleReceipt.Reason = reason;

            SimpleReceipt.Total = OrderHelpers.InverseMoneyString(SimpleReceipt.Total);

            SimpleReceipt.Positions.ForEach(position => {
                position.Amount = OrderHelpers.InverseMoneyString(position.Amount);
                position.RefFiscalNumber = transactionInfo?.FiscalNumber;
                position.Quantity = OrderHelpers.InverseQuantityString(position.Quantity);
                position.ResultSum *= -1;
            });
        }
    }
}
