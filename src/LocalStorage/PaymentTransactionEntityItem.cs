/*
 * Maps one row of the PaymentTransactions table, keyed by order, holding the latest transaction
 * JSON and a JSON array of prepayments.
 */
using System;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.EfstaAt.LocalStorage
{
    [Table(Name = "PaymentTransactions")]
    internal sealed class PaymentTransactionEntityItem
    {
        [Column(IsPrimaryKey = true, CanBeNull = false)]
        public Guid OrderId { get; set; }

        /// <summary>
        /// UpdateCheck.Never keeps these NText columns out of LINQ to SQL's change-conflict WHERE
        /// clause, since SQL Server cannot compare NText values with =.
        /// </summary>
        [Column(Name = "TransactionInfo", DbType = "NText", UpdateCheck = UpdateCheck.Never)]
        public string TransactionInfo { get; set; }
        
        [Column(Name = "PrePayments", DbType = "NText", UpdateCheck = UpdateCheck.Never)]
        public string PrePayments { get; set; }

        public PaymentTransactionEntityItem() { }

        public PaymentTransactionEntityItem(Guid orderId, string transactionInfo, string prePayments = "")
        {
            OrderId = orderId;
            PrePayments = prePayments;
            TransactionInfo = transactionInfo;
        }
    }
}
