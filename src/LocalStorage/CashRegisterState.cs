/*
 * Maps one row of the CacheRegisterState table for LINQ to SQL, keyed by session number, with the
 * stored Cache column surfaced as Cash.
 */
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.EfstaAt.LocalStorage
{
    [Table(Name = "CacheRegisterState")]
    internal class CashRegisterState
    {
        public CashRegisterState() { }

        [Column(IsPrimaryKey = true, CanBeNull = false, IsDbGenerated = false)]
        public int Session { get; set; }
        
        [Column(Name = "Cache", CanBeNull = false)]
        public decimal Cash { get; set; }
        
        [Column(CanBeNull = false)]
        public decimal TotalIncome { get; set; }
    }
}
