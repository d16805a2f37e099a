/*
 * Performs the LINQ to SQL reads and writes behind Storage, using one connection per instance.
 * Queries go through the private Table properties, and changes are queued with InsertOnSubmit or
 * DeleteOnSubmit and then written by SubmitChanges. Every method runs its body through
 * ExecuteDatabaseOperation, which logs any failure and rethrows it. Methods call one another
 * inside a single context, so an entity that a lookup finds or queues is the same tracked object
 * that a later SubmitChanges saves.
 */
using System;
using System.Data.Linq;
using System.Data.SqlServerCe;
using System.Linq;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Newtonsoft.Json;
using Brarovo.Front.Api.EfstaAt.EfstaAtProtocol;

namespace Brarovo.Front.Api.EfstaAt.LocalStorage
{
    internal sealed class StorageDataContext : DataContext
    {
        private Table<CashRegisterState> CashRegisterStates => GetTable<CashRegisterState>();

        private Table<PaymentTransactionEntityItem> PaymentTransactions => GetTable<PaymentTransactionEntityItem>();

        private Table<CachedOperationEntityItem> CachedOperations => GetTable<CachedOperationEntityItem>();

        private Table<BillTransactionEntityItem> BillOperations => GetTable<BillTransactionEntityItem>();
        
        public StorageDataContext(SqlCeConnection fileOrServerOrConnection) : base(fileOrServerOrConnection)
        {
        }
        #region CashRegisterState
        public CashRegisterState CreateOrUpdateRegisterState(int sessionNumber, decimal deltaCash, decimal deltaTotalIncome)
        {
            return ExecuteDatabaseOperation(() =>
            {
                // Reusing the lookup means a new session's row, queued for insert there, is
                // written by the SubmitChanges below together with the added deltas.
                var state = TryGetRegisterState(sessionNumber);

                state.Cash += deltaCash;
                state.TotalIncome += deltaTotalIncome;

                SubmitChanges();
                return state;
            });
        }

        public CashRegisterState TryGetRegisterState(int sessionNumber)
        {
            return ExecuteDatabaseOperation(() =>
            {
                var entity = CashRegisterStates.FirstOrDefault(x => x.Session == sessionNumber);

                if (entity == null)
                {
                    // A new session inherits only the cash of the highest-numbered session and
                    // TotalIncome is not set here, so last cash 80.00 gives Cash 80.00 and no
                    // income carried over.
                    var latestState = TryGetLastRegisterState();
                    entity = new CashRegisterState
                    {
                        Session = sessionNumber,
                        Cash = latestState?.Cash ?? 0.0m
                    };
                    // The insert is only queued and reaches the database only if SubmitChanges
                    // later runs on this context, so a plain lookup of a new session returns an
                    // unsaved state.
                    CashRegisterStates.InsertOnSubmit(entity);
                }

                return entity;
            });
        }

        public CashRegisterState TryGetLastRegisterState()
        {
            return ExecuteDatabaseOperation(() =>
            {
                // The highest session number is taken as the latest; with an empty table an
                // unsaved state with zero cash and zero income is returned instead.
                var latestState = CashRegisterStates.OrderByDescending(s => s.Session).FirstOrDefault();
                if (latestState == null)
                {
                    latestState = new CashRegisterState();
                    latestState.Cash = 0.0m;
                    latestState.TotalIncome = 0.0m;
                }

                return latestState;
            });
        }
        
        #endregion

        #region BillTransaction

        public void CreateOrUpdateBillTransaction(Guid orderId, string transactionInfo)
        {
            ExecuteDatabaseOperation(() =>
            {
                // Looking up first turns a repeat call for the same order into an update of
                // TransactionInfo instead of a second insert on the primary key.
                var entity = TryGetBillTransaction(orderId);

                if (entity == null)
                {
                    entity = new BillTransactionEntityItem();
                    entity.OrderId = orderId;
                    BillOperations.InsertOnSubmit(entity);
                }

                entity.TransactionInfo = transactionInfo;

                SubmitChanges();
            });
        }

        public BillTransactionEntityItem TryGetBillTransaction(Guid orderId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                var entity = BillOperations.FirstOrDefault(x => x.OrderId == orderId);

                return entity;
            });
        }

        public void DeleteBillTransaction(Guid orderId)
        {
            ExecuteDatabaseOperation(() =>
            {
                var entity = TryGetBillTransaction(orderId);

                if (entity == null)
                    return;

                BillOperations?.DeleteOnSubmit(entity);

                SubmitChanges();
            });
        }
        #endregion

        #region PaymentTransaction

        public void CreatePaymentTransaction(Guid orderId, string transactionInfo, string prePayment)
        {
            ExecuteDatabaseOperation(() =>
            {
                var entity = new PaymentTransactionEntityItem(orderId, transactionInfo, prePayment);

                PaymentTransactions.InsertOnSubmit(entity);

                SubmitChanges();
            });
        }

        public bool HasPrePaymentTransactionInOrder(Guid orderId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                var transaction = TryGetPaymentTransaction(orderId);

                // Both null and empty PrePayments count as having no prepayment.
                return transaction != null && !string.IsNullOrEmpty(transaction.PrePayments);
            });
        }

        public void UpdatePaymentTransaction(Guid orderId, string transactionInfo, bool isPrePayment)
        {
            ExecuteDatabaseOperation(() =>
            {
                var transaction = TryGetPaymentTransaction(orderId);

                if (transaction == null)
                {
                    // A first prepayment stores empty TransactionInfo and keeps only the receipt's
                    // payment list, while a first normal transaction stores the JSON with empty
                    // PrePayments.
                    var transactionInfoString = !isPrePayment ? transactionInfo : string.Empty;

            // transactionInfo must be TransactionInfo JSON with Transaction.SimpleReceipt present;
            // its payments are re-serialized as a bare JSON array, the same shape the append
            // branch below reads back.
            var prePayment = isPrePayment
                        ? JsonConvert.SerializeObject(JsonConvert.DeserializeObject<TransactionInfo>(transactionInfo).TransactionData.SimpleReceipt.Payments)
                        : string.Empty;


                    CreatePaymentTransaction(orderId, transactionInfoString, prePayment);
                    // Returning here skips the SubmitChanges at the end, which
                    // CreatePaymentTransaction has already done.
                    return;
                }
                else
                {
                    if (isPrePayment)
                    {
                        var currentPrePayments = JsonConvert.DeserializeObject<TransactionInfo>(transactionInfo).TransactionData.SimpleReceipt.Payments;

                        // Null or empty stored text deserializes to null, so the list then starts
                        // empty; stored [p1] plus incoming payments [p2, p3] saves [p1, p2, p3].
                        var preparedPrePayments = JsonConvert.DeserializeObject<System.Collections.Generic.List<Payment>>(transaction.PrePayments ?? string.Empty)
                            ?? new System.Collections.Generic.List<Payment>();
                        preparedPrePayments.AddRange(currentPrePayments);

                        transaction.PrePayments = JsonConvert.SerializeObject(preparedPrePayments);
                    }
                    else
                    {
                        transaction.TransactionInfo = transactionInfo;
                    }
                }

                SubmitChanges();
            });
        }

        public PaymentTransactionEntityItem TryGetPaymentTransaction(Guid orderId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                // OrderId is the primary key, so at most one row can match.
                var transaction = PaymentTransactions.SingleOrDefault(item => item.OrderId == orderId);

                return transaction;
            });
        }

        public void RemovePaymentTransaction(Guid orderId)
        {
            ExecuteDatabaseOperation(() =>
            {
                var transaction = PaymentTransactions.SingleOrDefault(item => item.OrderId == orderId);

                if (transaction == null)
                    return;

                PaymentTransactions.DeleteOnSubmit(transaction);
                SubmitChanges();
            });
        }

        #endregion

        #region CachedOperation

        public void CacheOperation(CachedOperationType operationType , string operation)
        {
            ExecuteDatabaseOperation(() =>
            {
                // Index is not set here; the stored value is what orders the queue in
                // TryGetFirstCachedOperation.
                var item = new CachedOperationEntityItem(operationType, operation);
                CachedOperations.InsertOnSubmit(item);
                SubmitChanges();
            });
        }

        public bool ContainsCachedOperations()
        {
            return ExecuteDatabaseOperation(() => CachedOperations.Any());
        }

        public CachedOperationEntityItem TryGetFirstCachedOperation()
        {
            // Ascending Index returns the lowest-numbered queued item first, or null when the
            // queue is empty.
            return ExecuteDatabaseOperation(() => CachedOperations.OrderBy(item => item.Index).FirstOrDefault());
        }

        public void RemoveCachedOperation(int index)
        {
            ExecuteDatabaseOperation(() =>
            {
                // An index that is already gone is ignored, so removing the same item twice does
                // not fail.
                var operation = CachedOperations.FirstOrDefault(item => item.Index == index);
                if (operation == null)
                    return;

                CachedOperations.DeleteOnSubmit(operation);
                SubmitChanges();
            });
        }

        #endregion

        #region Logging

        /// <summary>
        /// The bare throw rethrows the original exception with its stack trace. Because calls nest,
        /// as UpdatePaymentTransaction calling TryGetPaymentTransaction, one failure can be logged
        /// once per nesting level.
        /// </summary>
        private static T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                Helpers.Log.Error("Database operation failed.", ex);
                throw;
            }
        }
        
        /// <summary>
        /// Same logging and rethrow as above, for operations without a result.
        /// </summary>
        private static void ExecuteDatabaseOperation(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Helpers.Log.Error("Database operation failed.", ex);
                throw;
            }
        }

        #endregion
    }
}
