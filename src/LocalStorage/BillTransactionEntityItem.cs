/*
 * Maps one row of the BillTransaction table for LINQ to SQL: one row per order, keyed by OrderId,
 * with TransactionInfo kept as an NText string.
 */
using System;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.EfstaAt.LocalStorage
{
    [Table(Name = "BillTransaction")]
    internal class BillTransactionEntityItem
    {
        #region Constructor

        public BillTransactionEntityItem() { }

        public BillTransactionEntityItem(Guid orderId, string transactionInfo)
        {
            OrderId = orderId;
            TransactionInfo = transactionInfo;
        }

        [Column(IsPrimaryKey = true, CanBeNull = false)]
        public Guid OrderId { get; set; }

        /// <summary>
        /// UpdateCheck.Never leaves this column out of the optimistic-concurrency check on update.
        /// </summary>
        [Column(Name = "TransactionInfo", DbType = "NText", UpdateCheck = UpdateCheck.Never)]
        public string TransactionInfo { get; set; }

        #endregion
    }
}
