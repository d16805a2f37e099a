/*
 * LINQ to SQL mapping of the CachedOperations table, where each row stores one cached operation as
 * its type plus a text payload.
 */
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.EfstaAt.LocalStorage
{
    [Table(Name = "CachedOperations")]
    internal sealed class CachedOperationEntityItem
    {
        /// <summary>
        /// Assigned by the database on insert, so new items leave it unset.
        /// </summary>
        [Column(IsPrimaryKey = true, CanBeNull = false, IsDbGenerated = true)]
        public int Index { get; set; }

        [Column(CanBeNull = false)]
        public CachedOperationType OperationType { get; set; }

        /// <summary>
        /// Excluded from optimistic concurrency checks, so updates never compare the stored payload
        /// text.
        /// </summary>
        [Column(Name = "Operation", DbType = "NText", UpdateCheck = UpdateCheck.Never, CanBeNull = true)]
        public string OperationData { get; set; }

        /// <summary>
        /// Lets LINQ to SQL materialize rows read from the table.
        /// </summary>
        public CachedOperationEntityItem() { }

        public CachedOperationEntityItem(CachedOperationType operationType, string operationData)
        {
            OperationType = operationType;
            OperationData = operationData;
        }
    }

    internal enum CachedOperationType
    {
        Audit,
        Configuration
    }
}
