/*
 * Opens the plugin's SQL Server Compact database file in the host's data folder and exposes typed
 * operations for register totals, bill records, payment records and queued operations. On
 * construction it creates the folder and a fresh database if the file is missing, then runs schema
 * scripts that add a table or column only when INFORMATION_SCHEMA shows it absent. Every public
 * method opens its own StorageDataContext on a new connection and disposes it before returning, so
 * no context is shared between calls.
 */
using Brarovo.Front.Api.EfstaAt.EfstaAtProtocol;
using Brarovo.Front.Api.EfstaAt.Helpers;
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.EfstaAt.LocalStorage
{
    internal sealed class Storage
    {
        /// <summary>
        /// Max Database Size is in megabytes, the default lock timeout in milliseconds (300000 is
        /// five minutes) and the flush interval in seconds, so committed changes reach the file
        /// within about one second.
        /// </summary>
        private const string ConnectionStringFormat = "Persist Security Info = False; Data Source = {0}; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1";
        private const string DbFileName = "Storage.sdf";

        private readonly string connectionString;

        private string DatabaseFileFullPath { get; }

        private static string RootFolderName => PluginContext.Integration.GetDataStorageDirectoryPath();

        public Storage()
        {
            DatabaseFileFullPath = Path.Combine(RootFolderName, DbFileName);
            Log.Info("Path to db: " + DatabaseFileFullPath);
            connectionString = string.Format(ConnectionStringFormat, DatabaseFileFullPath);
            Log.Info("Connection string: " + connectionString);

            Log.Info("Check and open db..");
            
            // Must run before the scripts below, because they query the database file and would
            // fail if it did not exist yet.
            CheckStorageFolder();

            // Each script checks before it changes the schema, so running all three on every start
            // leaves an up-to-date file unchanged.
            CreateBillTransactionTable();
            AddPrePaymentsColumn();
            CreateCacheRegisterStateTable();

            Log.Info("Db opened");
        }

        private void CreateCacheRegisterStateTable()
        {
            using (var db = GetDataContext())
            {
                // INFORMATION_SCHEMA.COLUMNS has one row per column, so a count of zero means the
                // table itself is missing.
                var tableExists = db.ExecuteQuery<int>(@"SELECT count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CacheRegisterState'").FirstOrDefault();
                if (tableExists == 0)
                {
                    db.ExecuteCommand(@"CREATE TABLE [CacheRegisterState] (
                        	Session INT PRIMARY KEY NOT NULL,
	                        Cache NUMERIC NOT NULL,
	                        TotalIncome NUMERIC NOT NULL
                        );");
                }
            }
        }

        private void CreateBillTransactionTable()
        {
            using (var db = GetDataContext())
            {
                var tableExists = db.ExecuteQuery<int>(@"SELECT count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'BillTransaction'").FirstOrDefault();
                if (tableExists == 0)
                {
                    db.ExecuteCommand(@"CREATE TABLE [BillTransaction] (
                            OrderId UNIQUEIDENTIFIER PRIMARY KEY NOT NULL,
                            TransactionInfo NTEXT NULL
                        );");
                }
            }
        }

        private void AddPrePaymentsColumn()
        {
            var tableName = "PaymentTransactions";
            var columnName = "PrePayments";
            using (var db = GetDataContext())
            {
                // This check also filters by column name, because the PaymentTransactions table is
                // expected to exist and only its PrePayments column may be absent.
                var columnExists = db.ExecuteQuery<int>($"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME ='" + tableName + "' AND COLUMN_NAME ='" + columnName + "'").FirstOrDefault();
                if (columnExists == 0)
                {
                    db.ExecuteCommand($"ALTER TABLE [PaymentTransactions] ADD COLUMN PrePayments NTEXT DEFAULT NULL ");
                }
            }
        }

        private StorageDataContext GetDataContext() => GetDataContext(new SqlCeConnection(connectionString));

        /// <summary>
        /// The caller owns the returned context and must dispose it, which the using blocks in this
        /// class do.
        /// </summary>
        private static StorageDataContext GetDataContext(SqlCeConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            return new StorageDataContext(connection);
        }

        #region CashRegisterState
        /// <summary>
        /// Adds the deltas to the session's totals and saves them. A session with no row starts
        /// from the cash of the highest-numbered session: last cash 100 with deltas 20 and 20
        /// stores cash 120, income 20.
        /// </summary>
        public CashRegisterState CreateOrUpdateCashRegisterState(int sessionNumber, decimal deltaCash, decimal deltaTotalIncome)
        {
            using (var db = GetDataContext())
            {
                return db.CreateOrUpdateRegisterState(sessionNumber, deltaCash, deltaTotalIncome);
            }
        }

        public CashRegisterState GetCashRegisterState(int sessionNumber)
        {
            using (var db = GetDataContext())
            {
                return db.TryGetRegisterState(sessionNumber);
            }
        }

        public CashRegisterState GetLastCashRegisterState()
        {
            using (var db = GetDataContext())
            {
                return db.TryGetLastRegisterState();
            }
        }
        
        #endregion
        #region BillTransaction
        public void CreateOrUpdateBillTransaction(Guid orderId, string data)
        {
            using (var db = GetDataContext())
            {
                db.CreateOrUpdateBillTransaction(orderId, data);
            }
        }

        public BillTransactionEntityItem TryGetBillTransaction(Guid orderId)
        {
            using (var db = GetDataContext())
            {
                return db.TryGetBillTransaction(orderId);
            }
        }

        public void DeleteBillTransaction(Guid orderId)
        {
            using (var db = GetDataContext())
            {
                db.DeleteBillTransaction(orderId);
            }
        }
        #endregion

        #region PaymentTransaction

        public PaymentTransactionEntityItem TryGetPaymentTransaction(Guid orderId)
        {
            using (var db = GetDataContext())
            {
                return db.TryGetPaymentTransaction(orderId);
            }
        }

        public void CreatePaymentTransaction(Guid orderId, string transactionInfo)
        {
            using (var db = GetDataContext())
            {
                db.CreatePaymentTransaction(orderId, transactionInfo, string.Empty);
            }
        }

        public bool HasPrePaymentTransactionInOrder(Guid orderId)
        {
            using (var db = GetDataContext())
            {
                return db.HasPrePaymentTransactionInOrder(orderId);
            }
        }

        public void UpdatePaymentTransaction(Guid orderId, string transactionInfo, bool isPrePayment)
        {
            using (var db = GetDataContext())
            {
                db.UpdatePaymentTransaction(orderId, transactionInfo, isPrePayment);
            }
        }

        public void RemovePaymentTransaction(Guid orderId)
        {
            using (var db = GetDataContext())
            {
                db.RemovePaymentTransaction(orderId);
            }
        }

        #endregion

        #region CachedOperation

        /// <summary>
        /// The generic argument, not the runtime type of operation, is compared exactly, so any
        /// other type throws NotSupportedException before anything is written.
        /// </summary>
        public void CacheOperation<T>(T operation) where T : class
        {
            using (var db = GetDataContext())
            {
                CachedOperationType operationType;
                if (typeof (T) == typeof (Audit))
                    operationType = CachedOperationType.Audit;
                else if (typeof (T) == typeof (Configuration))
                    operationType = CachedOperationType.Configuration;
                else
                    throw new NotSupportedException($"Type {typeof (T)} is not supported.");

                db.CacheOperation(operationType, JsonHelper.SerializeToJson(operation, prettyPrint: false));
            }
        }

        public bool ContainsCachedOperations()
        {
            using (var db = GetDataContext())
            {
                return db.ContainsCachedOperations();
            }
        }

        /// <summary>
        /// The lowest Index comes first, and the same item keeps being returned until
        /// RemoveCachedOperation deletes it by that Index.
        /// </summary>
        public CachedOperationEntityItem TryGetFirstCachedOperation()
        {
            using (var db = GetDataContext())
            {
                return db.TryGetFirstCachedOperation();
            }
        }

        public void RemoveCachedOperation(int index)
        {
            using (var db = GetDataContext())
            {
                db.RemoveCachedOperation(index);
            }
        }

        #endregion

        private void CheckStorageFolder()
        {
            // An existing file is kept as it is; only a missing file leads to creating the folder
            // and a fresh database.
            if (File.Exists(DatabaseFileFullPath))
            {
                return;
            }

            Directory.CreateDirectory(RootFolderName);

            RecreateDatabaseAndTryRestoreDatabaseData();
        }
        
        private void RecreateDatabaseAndTryRestoreDatabaseData()
        {
            Log.Info("Started restoring DB.");

            using (var db = GetDataContext(new SqlCeConnection(connectionString)))
            {
                Log.Info("Creating clean DB.");
                // Closing the connection first keeps the context from holding the file open while
                // it is deleted and created again.
                db.Connection.Close();
                db.DeleteDatabase();
                db.CreateDatabase();
            }
        }
    }
}
